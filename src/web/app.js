// Backs up the photos and videos chosen on an iPhone or iPad through the phone API, as the
// Android app does: pair with the QR code's nonce, then upload each file in checked chunks.
'use strict';
const $ = id => document.getElementById(id);
const CHUNK = 8388608;
// The nonce is used once; afterwards the token kept in localStorage opens the API.
let nonce = new URLSearchParams(location.hash.slice(1)).get('n');
history.replaceState(null, '', location.pathname);

class ApiError extends Error {
  constructor(status, code) { super(code); this.status = status; this.code = code; }
}

function clientDeviceId() {
  let id = localStorage.getItem('clientDeviceId');
  if (!id) { id = crypto.randomUUID(); localStorage.setItem('clientDeviceId', id); }
  return id;
}

async function pair() {
  const pairingNonce = nonce;
  nonce = null;
  const clientName = /iPad/.test(navigator.userAgent) ? 'iPad' : 'iPhone';
  const req = await api('POST', '/pair/request', { pairingNonce, clientDeviceId: clientDeviceId(), clientName, platform: 'ios' });
  const ok = await api('POST', '/pair/confirm', { pairRequestId: req.data.pairingSessionId, pairingNonce });
  localStorage.setItem('deviceToken', ok.data.deviceToken);
}

async function api(method, path, body, extra = {}) {
  const json = body !== undefined && !(body instanceof ArrayBuffer);
  for (;;) {
    const headers = { ...extra };
    const token = localStorage.getItem('deviceToken');
    if (token) headers.Authorization = 'Bearer ' + token;
    if (json) headers['Content-Type'] = 'application/json';
    const res = await fetch('/api/v1' + path, { method, headers, body: json ? JSON.stringify(body) : body });
    const data = await res.json().catch(() => ({}));
    // A refused token is dropped; an unused nonce pairs again and the call is repeated.
    if (res.status === 401 && !path.startsWith('/pair/')) {
      localStorage.removeItem('deviceToken');
      if (nonce) { await pair(); continue; }
    }
    if (!res.ok) throw new ApiError(res.status, (data.error && data.error.code) || 'HTTP_' + res.status);
    return { status: res.status, data };
  }
}

function manifest(file) {
  const at = new Date(file.lastModified).toISOString();
  const video = file.type.startsWith('video/');
  return {
    assetId: `${file.name}:${file.size}:${file.lastModified}`, fileName: file.name, relativePath: file.name,
    fileSize: file.size, mimeType: file.type || 'application/octet-stream', mediaType: video ? 'video' : 'photo',
    createdAt: at, modifiedAt: at, width: null, height: null, duration: null, checksum: null,
    platform: 'ios', livePhotoId: null, resourceRole: 'original'
  };
}

const hex = buffer => Array.from(new Uint8Array(buffer), b => b.toString(16).padStart(2, '0')).join('');
const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

async function upload(sessionId, file, sent) {
  const init = (await api('POST', '/files/init', { sessionId, item: manifest(file), chunkSizeBytes: CHUNK })).data;
  if (init.status === 'exists') { sent(file.size); return true; }
  const id = init.serverFileId, size = init.chunkSize, have = new Set(init.uploadedChunks);
  // A file already being verified needs no chunks, only the wait below.
  for (let n = 0; init.status !== 'verifying' && n < init.totalChunks; n++) {
    const length = Math.min(size, file.size - n * size);
    if (!have.has(n)) {
      const data = await file.slice(n * size, n * size + length).arrayBuffer();
      const checksum = hex(await crypto.subtle.digest('SHA-256', data));
      await api('PUT', `/files/${id}/chunks/${n}`, data, { 'X-Chunk-Offset': String(n * size), 'X-Chunk-Checksum': checksum, 'Content-Type': 'application/octet-stream' });
    }
    sent(length);
  }
  // Large files are verified in the background: 202, then the status is polled.
  let done = await api('POST', `/files/${id}/complete`, { checksum: '' });
  while (done.status === 202 || done.data.status === 'verifying') {
    await sleep(2000);
    done = await api('GET', `/files/${id}/status`);
  }
  if (done.data.status !== 'completed') throw new ApiError(422, done.data.failureReason || 'CHUNK_UPLOAD_FAILED');
  return false;
}

function showError(e) {
  const code = e.code || e.message;
  $('result').textContent = /^(AUTH_FAILED|PAIRING_)/.test(code)
    ? 'PC 화면의 QR코드를 다시 스캔하세요. (' + code + ')'
    : '오류: ' + code;
}

async function backup() {
  const files = Array.from($('files').files);
  const total = files.reduce((sum, f) => sum + f.size, 0);
  let bytes = 0, failed = 0, existing = 0, lastError = '';
  $('start').disabled = true;
  $('result').textContent = '';
  try {
    const sessionId = (await api('POST', '/backup/session', { clientSessionId: crypto.randomUUID(), totalFiles: files.length, totalBytes: total })).data.sessionId;
    for (const [i, file] of files.entries()) {
      const show = () => { $('progress').textContent = `${i + 1} / ${files.length}개 · ${file.name} · ${(bytes / 1048576).toFixed(1)} / ${(total / 1048576).toFixed(1)} MB 전송`; };
      show();
      try { if (await upload(sessionId, file, n => { bytes += n; show(); })) existing++; }
      catch (e) {
        if (e.status === 401) throw e;
        failed++; lastError = e.code || e.message;
      }
    }
    const m = (await api('POST', `/backup/session/${sessionId}/complete`, { failedCount: failed })).data.manifest;
    $('result').textContent = `백업 완료: ${m.succeeded}개 저장, 이미 있음 ${existing}개, 실패 ${m.failed}개` + (lastError ? ` (마지막 오류: ${lastError})` : '');
  } catch (e) { showError(e); }
  $('start').disabled = $('files').files.length === 0;
}

$('files').addEventListener('change', () => { $('start').disabled = $('files').files.length === 0; });
$('start').addEventListener('click', backup);
api('GET', '/device')
  .then(r => { $('pc').textContent = `연결된 PC: ${r.data.deviceName}`; })
  .catch(showError);

// Converts images with the browser's own decoder and canvas only. Messages: {id, op, preview, data}
// with op "decode" (WebP to PNG) or "encode" (image to WebP); replies {id, data} or {id, error}.
"use strict";
const view = chrome.webview;
// A preview fits the 1600×900 screenshot; a wallpaper keeps its size up to 8192 a side.
const bounds = preview => preview ? [1600, 900] : [8192, 8192];

async function convert(op, preview, data) {
  const bytes = Uint8Array.from(atob(data), c => c.charCodeAt(0));
  const image = await createImageBitmap(new Blob([bytes]));
  const [w, h] = bounds(preview), scale = op === "encode" ? Math.min(1, w / image.width, h / image.height) : 1;
  const canvas = new OffscreenCanvas(Math.max(1, Math.round(image.width * scale)), Math.max(1, Math.round(image.height * scale)));
  canvas.getContext("2d").drawImage(image, 0, 0, canvas.width, canvas.height);
  image.close();
  const type = op === "decode" ? "image/png" : "image/webp";
  const blob = await canvas.convertToBlob({ type, quality: preview ? 0.8 : 0.9 });
  if (blob.type !== type) throw new Error("unsupported output");
  const url = await new Promise((done, fail) => { const r = new FileReader(); r.onload = () => done(r.result); r.onerror = () => fail(r.error); r.readAsDataURL(blob); });
  return url.slice(url.indexOf(",") + 1);
}

view.addEventListener("message", async e => {
  const { id, op, preview, data } = e.data;
  try {
    if (op !== "decode" && op !== "encode") throw new Error("unknown op");
    view.postMessage({ id, data: await convert(op, preview, data) });
  } catch (error) {
    view.postMessage({ id, error: String(error && error.message || error) });
  }
});
view.postMessage({ ready: true });

// Layout editor of the overlay preview (only with ?edit=1): dragging an item's gift icon, effect
// image or text moves that part for the group; the layout goes to the launcher's preview WebView2 as
// {"type":"overlay-layout-preview"} while dragging and {"type":"overlay-layout"} when dropped.
if (new URLSearchParams(location.search).get('edit') === '1') {
  window.BeetOverlayEditor = (() => {
    const params = new URLSearchParams(location.search);
    const keys = { gift: ['giftX', 'giftY'], effect: ['effectX', 'effectY'], text: ['textX', 'textY'] };
    const clamp = value => Math.max(-120, Math.min(120, Math.round(value)));
    const editor = { dragging: false, layout: {}, group: 'all' };
    function post(type) {
      window.chrome?.webview?.postMessage({ type, group: editor.group, layout: editor.layout });
    }
    function bar() {
      if (document.getElementById('overlay-edit-bar')) return;
      const host = document.createElement('div');
      host.id = 'overlay-edit-bar';
      host.style.cssText = 'position:fixed;top:6px;right:6px;display:flex;gap:6px;z-index:9';
      const button = (label, action) => {
        const b = document.createElement('button');
        b.textContent = label;
        b.onclick = action;
        host.appendChild(b);
      };
      button(params.get('fitLabel') || 'Fit to view', () => window.dispatchEvent(new Event('resize')));
      button(params.get('centerLabel') || 'Center view', () => {
        for (const [x, y] of Object.values(keys)) { editor.layout[x] = 0; editor.layout[y] = 0; }
        post('overlay-layout');
      });
      document.body.appendChild(host);
    }
    editor.bind = (state, filter) => {
      const options = (state.profiles && state.profiles[filter]) || state.options || {};
      editor.group = filter;
      editor.layout = Object.assign({}, options.layout || {});
      bar();
      document.querySelectorAll('[data-part]').forEach(part => {
        part.onpointerdown = down => {
          const [kx, ky] = keys[part.dataset.part];
          const startX = Number(editor.layout[kx] || 0), startY = Number(editor.layout[ky] || 0);
          editor.dragging = true;
          part.setPointerCapture(down.pointerId);
          part.onpointermove = move => {
            editor.layout[kx] = clamp(startX + move.clientX - down.clientX);
            editor.layout[ky] = clamp(startY + move.clientY - down.clientY);
            document.querySelectorAll(`[data-part="${part.dataset.part}"]`).forEach(el =>
              el.style.transform = `translate(${editor.layout[kx]}px,${editor.layout[ky]}px)`);
            post('overlay-layout-preview');
          };
          part.onpointerup = () => {
            part.onpointermove = part.onpointerup = null;
            editor.dragging = false;
            post('overlay-layout');
          };
        };
      });
    };
    editor.fit = () => false;
    return editor;
  })();
}

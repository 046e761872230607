// Gift overlay renderer (GiftOverlayService splices it into /overlay): which items a group shows,
// their grid, and each item's markup. The state is /state's JSON (camelCase GiftOverlaySnapshot).
window.BeetOverlay = (() => {
  const esc = value => String(value ?? '').replace(/[&<>"']/g, ch =>
    ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#039;' }[ch]));
  const clamp = (value, min, max) => Math.max(min, Math.min(max, Number(value) || 0));
  const profile = (state, filter) => (state.profiles && state.profiles[filter]) || state.options || {};
  function select(state, filter) {
    const options = profile(state, filter);
    const items = (state.items || []).filter(item =>
      item.polarity === 'negative' ? options.showNegative !== false : options.showPositive !== false);
    if (Array.isArray(options.itemIds)) {
      const order = options.itemIds.map(String);
      return items.filter(item => order.includes(item.id)).sort((a, b) => order.indexOf(a.id) - order.indexOf(b.id));
    }
    return filter === 'all' ? items : items.filter(item => String(item.group || '').toLowerCase() === filter);
  }
  function grid(options, count) {
    const n = Math.max(1, count);
    if (!options.arrangement || options.arrangement === 'legacy') {
      const rows = clamp(options.rows || 1, 1, 12);
      return { rows, columns: Math.ceil(n / rows) };
    }
    const columns = clamp(options.columns || 5, 1, 24);
    return { rows: Math.ceil(n / columns), columns };
  }
  const offset = (x, y) => `transform:translate(${clamp(x, -120, 120)}px,${clamp(y, -120, 120)}px)`;
  function itemHtml(item, state, filter, fresh, lastGift) {
    const options = profile(state, filter);
    const layout = item.layout || options.layout || {};
    const hit = fresh && String(item.giftName || '').toLowerCase() === lastGift;
    const classes = ['item', item.polarity === 'negative' ? 'negative' : 'positive', hit ? 'hit' : ''].join(' ');
    const gift = item.imageUrl
      ? `<img class="icon" data-part="gift" src="${esc(item.imageUrl)}" alt="" style="${offset(layout.giftX, layout.giftY)}">`
      : `<div class="icon missing" data-part="gift" style="${offset(layout.giftX, layout.giftY)}">?</div>`;
    const effect = options.showEffectImage !== false && item.effectImageUrl
      ? `<img class="icon" data-part="effect" src="${esc(item.effectImageUrl)}" alt="" style="${offset(layout.effectX, layout.effectY)}">`
      : '';
    const label = options.showEffectName !== false ? `<div class="effect">${esc(item.effectLabel)}</div>` : '';
    const event = options.showEventDescription !== false && item.eventLabel ? `<div>${esc(item.eventLabel)}</div>` : '';
    return `<div class="${classes}" data-id="${esc(item.id)}">${gift}${effect}` +
      `<div class="text" data-part="text" style="${offset(layout.textX, layout.textY)}">${label}${event}</div></div>`;
  }
  function fitBounds(root) {
    root.style.width = window.innerWidth + 'px';
    root.style.height = window.innerHeight + 'px';
  }
  return { profile, select, grid, itemHtml, fitBounds };
})();

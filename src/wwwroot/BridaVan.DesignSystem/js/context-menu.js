// Moves an open context menu fully inside the window: a menu opened near the right or bottom edge
// shifts left or up by what sticks out, but never past the left or top edge.
export function clampIntoView(menu) {
    if (!menu) return;
    const margin = 4;
    const rect = menu.getBoundingClientRect();
    const dx = Math.max(0, rect.right - (window.innerWidth - margin));
    const dy = Math.max(0, rect.bottom - (window.innerHeight - margin));
    if (dx === 0 && dy === 0) return;
    const left = parseFloat(menu.style.left) || 0;
    const top = parseFloat(menu.style.top) || 0;
    menu.style.left = `${Math.max(margin, left - Math.min(dx, rect.left - margin))}px`;
    menu.style.top = `${Math.max(margin, top - Math.min(dy, rect.top - margin))}px`;
}

// Keeps a list's mouse-hover off its rows after a keyboard reorder: the row that moved under a
// still pointer must not light up. The list carries "is-hover-paused" until the pointer next moves.
export function pauseHoverUntilMove(list) {
    if (!list || list.classList.contains("is-hover-paused")) return;
    list.classList.add("is-hover-paused");
    const resume = () => {
        list.classList.remove("is-hover-paused");
        window.removeEventListener("pointermove", resume, true);
    };
    window.addEventListener("pointermove", resume, true);
}

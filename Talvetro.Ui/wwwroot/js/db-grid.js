// Database grid helpers for DbGridView.

/** Focuses the first input of the row being inserted and brings it into view. */
export function focusAddRow() {
    const input = document.querySelector(".db-grid tr.inserting input");
    if (!input) return;
    input.scrollIntoView({ block: "nearest", inline: "nearest" });
    input.focus();
}

/** Scrolls the grid to its last row (a row was just added). */
export function scrollToBottom() {
    const grid = document.querySelector(".db-grid");
    if (grid) grid.scrollTop = grid.scrollHeight;
}

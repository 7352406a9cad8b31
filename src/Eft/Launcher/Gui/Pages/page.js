// Shared by the launcher's pages: binds the window's objects for page script and wires buttons.
async function bindObjects(...names) {
    await CefSharp.BindObjectAsync(...names);
}

function on(id, handler) {
    document.getElementById(id).addEventListener('click', handler);
}

function show(id, text) {
    const element = document.getElementById(id);
    element.textContent = text;
    element.hidden = false;
}

// The global functions the desktop's components call through IJSRuntime (test editor, file tree,
// panes, onboarding), in their plainest working form. Callbacks into .NET go through the
// [JSInvokable] names the components declare: OnTextChanged, OnHistoryChanged, OnScrolled,
// OnSlashChanged, OnSlashKey, OnRefClick, OnSaveShortcut.
(function () {
  'use strict';

  const isMac = () => /Mac|iPhone|iPad/.test(navigator.platform || navigator.userAgent || '');
  window.isMacPlatform = isMac;
  window.bridavanFocus = (el) => { if (el && el.focus) el.focus(); };
  window.bridavanVideoFullscreen = async (video) => {
    if (!video || !video.requestFullscreen) return false;
    try { await video.requestFullscreen(); return true; } catch { return false; }
  };
  window.bridavanTourTarget = (name) => {
    const el = document.querySelector(`[data-tour="${CSS.escape(name)}"]`);
    if (!el) return null;
    const r = el.getBoundingClientRect();
    if (r.width === 0 && r.height === 0) return null;
    return { x: r.left, y: r.top, width: r.width, height: r.height,
             viewportWidth: window.innerWidth, viewportHeight: window.innerHeight };
  };

  // External http(s) links go to the system browser: the web view drops a target=_blank navigation, so the page asks
  // the desktop with Photino's web message "open-external:<url>" (040 Program opens it with /usr/bin/open).
  document.addEventListener('click', (e) => {
    const a = e.target instanceof Element ? e.target.closest('a[href]') : null;
    if (!a || !/^https?:$/.test(a.protocol) || a.origin === location.origin) return;
    if (!window.external || typeof window.external.sendMessage !== 'function') return;
    e.preventDefault();
    window.external.sendMessage('open-external:' + a.href);
  }, true);

  // ---- taskSearch: small behaviours of the test editor and the app's search ----
  let dragInstalled = false;
  let saveHandler = null;
  window.taskSearch = {
    // WebKit starts a drag only when dataTransfer carries data.
    enableNativeDrag() {
      if (dragInstalled) return;
      dragInstalled = true;
      document.addEventListener('dragstart', (e) => {
        if (e.dataTransfer && e.dataTransfer.types.length === 0) e.dataTransfer.setData('text/plain', '');
      }, true);
    },
    suppressHoverUntilMove(el, className) {
      if (!el) return;
      el.classList.add(className);
      const off = () => { el.classList.remove(className); el.removeEventListener('mousemove', off); };
      el.addEventListener('mousemove', off);
    },
    // A vertical wheel over the editor's tab bar scrolls it sideways.
    enableHorizontalTabbarScroll() {
      document.querySelectorAll('.tests-tabbar').forEach((bar) => {
        if (bar.dataset.wheel) return;
        bar.dataset.wheel = '1';
        bar.addEventListener('wheel', (e) => {
          if (Math.abs(e.deltaY) > Math.abs(e.deltaX)) { bar.scrollLeft += e.deltaY; e.preventDefault(); }
        }, { passive: false });
      });
    },
    installSaveShortcut(ref) {
      window.taskSearch.removeSaveShortcut();
      saveHandler = (e) => {
        if ((e.metaKey || e.ctrlKey) && !e.altKey && e.key.toLowerCase() === 's') {
          e.preventDefault();
          ref.invokeMethodAsync('OnSaveShortcut');
        }
      };
      document.addEventListener('keydown', saveHandler);
    },
    removeSaveShortcut() {
      if (saveHandler) document.removeEventListener('keydown', saveHandler);
      saveHandler = null;
    },
    isMac,
    // Focuses a rename box and selects the name without its extension.
    focusAndSelectStem(input) {
      if (!input) return;
      input.focus();
      const dot = input.value.lastIndexOf('.');
      input.setSelectionRange(0, dot > 0 ? dot : input.value.length);
    },
    scrollActiveIntoView() {
      const row = document.querySelector('.bridavan-tree-row.is-active');
      if (row) row.scrollIntoView({ block: 'nearest' });
    },
    // "/" anywhere outside a text field focuses the app's search box.
    installGlobalSearchFocus(input) {
      document.addEventListener('keydown', (e) => {
        const t = e.target;
        const typing = t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName));
        if (e.key === '/' && !typing && !e.metaKey && !e.ctrlKey && !e.altKey && input) {
          e.preventDefault();
          input.focus();
        }
      });
    },
    // Tab in a text area inserts a tab instead of leaving the field.
    installTabHandler(textarea) {
      if (!textarea) return;
      textarea.addEventListener('keydown', (e) => {
        if (e.key !== 'Tab' || e.shiftKey || e.metaKey || e.ctrlKey || e.altKey) return;
        e.preventDefault();
        replaceRange(textarea, textarea.selectionStart, textarea.selectionEnd, '\t');
      });
    },
    syncScrollTop(editor, gutter) { if (editor && gutter) gutter.scrollTop = editor.scrollTop; },
  };

  // Replaces a range of a text area as typing would, so its input event (and Blazor's binding) runs.
  function replaceRange(textarea, start, end, text) {
    textarea.setRangeText(text, start, end, 'end');
    textarea.dispatchEvent(new Event('input', { bubbles: true }));
  }

  // ---- panelResize: a drag handle that sizes the pane beside it ----
  window.panelResize = {
    install(handle, storageKey, min, max, invert) {
      if (!handle) return;
      const pane = invert ? handle.nextElementSibling : handle.previousElementSibling;
      if (!pane) return;
      const clamp = (w) => Math.min(max, Math.max(min, w));
      const stored = parseFloat(localStorage.getItem(storageKey));
      if (!isNaN(stored)) pane.style.width = clamp(stored) + 'px';
      handle.onmousedown = (down) => {
        down.preventDefault();
        const startX = down.clientX, startW = pane.getBoundingClientRect().width;
        const move = (e) => {
          const w = clamp(startW + (invert ? startX - e.clientX : e.clientX - startX));
          pane.style.width = w + 'px';
        };
        const up = () => {
          document.removeEventListener('mousemove', move);
          document.removeEventListener('mouseup', up);
          localStorage.setItem(storageKey, String(pane.getBoundingClientRect().width));
        };
        document.addEventListener('mousemove', move);
        document.addEventListener('mouseup', up);
      };
      handle.ondblclick = () => { localStorage.removeItem(storageKey); pane.style.width = ''; };
    },
  };

  // ---- mdlive: the test editor's Markdown editor, a text area with its own history ----
  const editors = new WeakMap();
  const scrollWatchers = new WeakMap();
  let refs = { Procedures: [], Secrets: [], Tools: [] };
  const slashPattern = /(^|\s)\/([\w-]*)$/;

  function emitHistory(ed) {
    ed.ref.invokeMethodAsync('OnHistoryChanged', ed.index > 0, ed.index < ed.history.length - 1);
  }
  function record(ed) {
    const value = ed.area.value;
    if (ed.history[ed.index] === value) return;
    ed.history = ed.history.slice(0, ed.index + 1);
    ed.history.push(value);
    ed.index = ed.history.length - 1;
    emitHistory(ed);
  }
  function changed(ed) {
    record(ed);
    ed.ref.invokeMethodAsync('OnTextChanged', ed.area.value);
    checkSlash(ed);
  }
  function checkSlash(ed) {
    const area = ed.area;
    const before = area.value.slice(0, area.selectionStart);
    const m = area.selectionStart === area.selectionEnd ? slashPattern.exec(before) : null;
    if (m) {
      const r = area.getBoundingClientRect();
      const lines = before.split('\n').length;
      const lineHeight = parseFloat(getComputedStyle(area).lineHeight) || 20;
      const y = Math.min(r.bottom, r.top + lines * lineHeight - area.scrollTop);
      const above = y + 240 > window.innerHeight;
      ed.slash = true;
      ed.ref.invokeMethodAsync('OnSlashChanged', true, m[2], r.left + 16, above ? y - lineHeight : y, above);
    } else if (ed.slash) {
      ed.slash = false;
      ed.ref.invokeMethodAsync('OnSlashChanged', false, '', 0, 0, false);
    }
  }
  // The reference under a click: a procedure call name[…], a secret or a tool the project knows.
  function refAt(text, pos) {
    const word = /[\w.$-]+/g;
    let m;
    while ((m = word.exec(text)) !== null) {
      if (m.index <= pos && pos <= m.index + m[0].length) {
        const name = m[0].replace(/^\$+/, '');
        if (refs.Procedures.includes(name)) return ['procedure', name];
        if (refs.Secrets.includes(name)) return ['secret', name];
        if (refs.Tools.includes(name)) return ['tool', name];
        return null;
      }
    }
    return null;
  }

  window.mdlive = {
    init(host, ref) {
      if (!host || editors.has(host)) return;
      const area = document.createElement('textarea');
      area.className = 'bridavan-live-md__input w-full h-full bg-transparent outline-none resize-none font-mono';
      area.spellcheck = false;
      host.appendChild(area);
      const ed = { area, ref, history: [''], index: 0, slash: false };
      editors.set(host, ed);
      area.addEventListener('input', () => changed(ed));
      area.addEventListener('click', (e) => {
        checkSlash(ed);
        if (!(e.metaKey || e.ctrlKey)) return;
        const hit = refAt(area.value, area.selectionStart);
        if (hit) ref.invokeMethodAsync('OnRefClick', hit[0], hit[1]);
      });
      area.addEventListener('keydown', (e) => {
        if (ed.slash && ['ArrowDown', 'ArrowUp', 'Enter', 'Tab', 'Escape'].includes(e.key)) {
          e.preventDefault();
          ref.invokeMethodAsync('OnSlashKey', e.key);
          return;
        }
        if ((e.metaKey || e.ctrlKey) && e.key.toLowerCase() === 'z') {
          e.preventDefault();
          e.shiftKey ? window.mdlive.redo(host) : window.mdlive.undo(host);
        }
      });
    },
    destroy(host) {
      const ed = host && editors.get(host);
      if (!ed) return;
      ed.area.remove();
      editors.delete(host);
    },
    setRefs(next) { refs = { Procedures: [], Secrets: [], Tools: [], ...(next || {}) }; },
    setValue(host, text) {
      const ed = host && editors.get(host);
      if (!ed || ed.area.value === text) return;
      ed.area.value = text;
      ed.history = [text];
      ed.index = 0;
      emitHistory(ed);
    },
    undo(host) { step(host, -1); },
    redo(host) { step(host, 1); },
    insertAt(host, text) {
      const ed = host && editors.get(host);
      if (!ed) return false;
      ed.area.setRangeText(text, ed.area.selectionStart, ed.area.selectionEnd, 'end');
      changed(ed);
      return true;
    },
    // Inserts text as a line of its own at the caret of a plain text area; the new text.
    textareaInsertLine(textarea, text) {
      if (!textarea) return null;
      const v = textarea.value, at = textarea.selectionStart;
      const lineEnd = v.indexOf('\n', at) < 0 ? v.length : v.indexOf('\n', at);
      const insert = (lineEnd > 0 && v[lineEnd - 1] !== '\n' ? '\n' : '') + text;
      replaceRange(textarea, lineEnd, lineEnd, insert);
      return textarea.value;
    },
    // Replaces the typed "/query" with the picked item's text.
    applySlash(host, insert) {
      const ed = host && editors.get(host);
      if (!ed) return;
      const area = ed.area, end = area.selectionStart;
      const m = slashPattern.exec(area.value.slice(0, end));
      const start = m ? end - m[2].length - 1 : end;
      area.setRangeText(insert, start, end, 'end');
      area.focus();
      changed(ed);
    },
    revealSlashItem(menu) {
      const active = menu && (menu.querySelector('[aria-selected="true"], .is-active, .active') || null);
      if (active) active.scrollIntoView({ block: 'nearest' });
    },
    watchScroll(el, ref) {
      if (!el || scrollWatchers.has(el)) return;
      const handler = () => ref.invokeMethodAsync('OnScrolled', el.scrollTop);
      scrollWatchers.set(el, handler);
      el.addEventListener('scroll', handler, { passive: true });
    },
    unwatchScroll(el) {
      const handler = el && scrollWatchers.get(el);
      if (!handler) return;
      el.removeEventListener('scroll', handler);
      scrollWatchers.delete(el);
    },
    setScrollTop(el, top) { if (el) el.scrollTop = top; },
  };

  function step(host, by) {
    const ed = host && editors.get(host);
    if (!ed) return;
    const next = ed.index + by;
    if (next < 0 || next >= ed.history.length) return;
    ed.index = next;
    ed.area.value = ed.history[next];
    ed.ref.invokeMethodAsync('OnTextChanged', ed.area.value);
    emitHistory(ed);
  }
})();

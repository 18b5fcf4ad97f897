/*
 * The Mod tab of the game's workbench page, installed by WorkbenchPage after the page words
 * (window.__craftinghubWords, the Texts.Page words in the game's language). It adds a tab button to
 * the game's #tabs and its own body next to #tab-bench, lists the bench's recipes as the game's own
 * recipe cards show them, joined with the hub's view (setData), and sends every command
 * PageCommand.Parse reads as slmod|craftinghub|<command>. act() works the game's own controls as a
 * player's click would. Running the script again replaces the earlier install and takes over its state.
 *
 * Stable attributes for tests:
 *   #ch-tab (the tab button), #ch-body (its body)
 *   recipe rows [data-ch-recipe=<base key>], the amber line .ch-mark inside
 *   [data-ch=add|chain|keep|unkeep|shade|less|more|count][data-key=<key, the shade's once picked>]
 *   [data-ch=filter][data-filter=all|now|via|short|kept], [data-ch=search], [data-ch=clear-search]
 *   [data-ch=start], [data-ch=stop], [data-ch=clear], [data-ch=show-all]
 *   queue rows [data-ch-order=<id>] with [data-ch=amount], [data-ch=remove], [data-ch=drag]
 *   #ch-status, #ch-headsup, #ch-stamina, #ch-materials, #ch-keep with [data-ch=unkeep][data-item=<item id>]
 */
(() => {
    const PREFIX = 'slmod|craftinghub|';
    const NO_VIEW = {
        marks: {}, queue: [], running: false, paused: false, activeId: 0, status: '', headsUp: '',
        totals: [], yields: {}, keep: { on: false, targets: [], byKey: {} }, stamina: null, dyes: {},
    };

    // A second install (the hub sends the script again for each "noscript" the page posted before
    // the first one arrived) takes over the tab's state, so the player's tab, filter and amounts stay.
    const earlier = window.__craftinghub && window.__craftinghub.remove();
    const state = earlier || { view: NO_VIEW, shown: false, filter: 'all', search: '', amount: {}, shade: {}, allMaterials: false };

    // ---- words and elements -------------------------------------------------

    const word = key => (window.__craftinghubWords || {})[key] ?? key;
    const say = (key, ...args) => word(key).replace(/\{(\d)\}/g, (_, i) => args[i]);
    // The word around a control: "{0} crafts" with the amount input in place of {0}.
    const around = (key, node) => word(key).split('{0}').flatMap((part, i) => (i ? [node, part] : [part]));

    function el(tag, props, ...kids) {
        const node = document.createElement(tag);
        for (const [name, value] of Object.entries(props || {})) {
            if (value == null || value === false) continue;
            if (name.startsWith('on')) node.addEventListener(name.slice(2), value);
            else if (name === 'value') node.value = value;
            else node.setAttribute(name, value === true ? '' : value);
        }
        node.append(...kids.flat(9).filter(kid => kid != null && kid !== false));
        return node;
    }

    function post(command) {
        const send = () => window.vuplex.postMessage(PREFIX + command);
        if (window.vuplex) send();
        else window.addEventListener('vuplexready', send, { once: true });
    }

    const key = text => encodeURIComponent(text);
    const bellIcon = () => Object.assign(el('span'), {
        innerHTML: '<svg viewBox="0 0 16 16" width="12" height="12"><path fill="currentColor" d="M8 1a1 1 0 0 1 1 1v.6A4.5 4.5 0 0 1 12.5 7v3l1.5 2H2l1.5-2V7A4.5 4.5 0 0 1 7 2.6V2a1 1 0 0 1 1-1zm-2 12h4a2 2 0 0 1-4 0z"/></svg>',
    });
    const count = (text, fallback) => (/^\d+$/.test(text) && +text > 0 ? Math.min(+text, 9999) : fallback);

    const style = el('style', { id: 'ch-style' }, `
#ch-body { display: grid; grid-template-columns: 3fr 2fr; gap: 12px; font: 13px sans-serif; color: #eee; }
#ch-body[hidden] { display: none; }
#ch-body button { font: inherit; cursor: pointer; }
#ch-body input[type=number] { width: 4em; }
#ch-body h3 { margin: 6px 0; font-size: 14px; }
.ch-aside, .ch-meta { color: #aaa; font-size: 12px; font-weight: normal; }
.ch-scroll { max-height: 70vh; overflow-y: auto; }
.ch-filters { display: flex; flex-wrap: wrap; gap: 4px; align-items: center; margin-bottom: 6px; }
.ch-on { background: #e0b050; }
.ch-recipe { border-bottom: 1px solid #5a5046; padding: 5px 2px; }
.ch-recipe.ch-locked { opacity: .55; }
.ch-name { font-weight: bold; }
.ch-now .ch-state, .ch-ready .ch-note { color: #7c7; }
.ch-short .ch-state, .ch-short .ch-note, .ch-locked .ch-note, .ch-unlisted .ch-note, .ch-out, .ch-lack { color: #e77; }
.ch-mark, .ch-via .ch-note, #ch-headsup, .ch-notice { color: #e0a030; }
.ch-row { display: flex; flex-wrap: wrap; gap: 4px; align-items: center; margin-top: 3px; }
.ch-swatch { width: 18px; height: 18px; border: 1px solid #000; background: #ddd; padding: 0; }
.ch-swatch.ch-on { outline: 2px solid #fff; }
.ch-tag { border-radius: 3px; padding: 0 4px; background: #5a5046; font-size: 11px; }
.ch-orders { list-style: none; margin: 0; padding: 0; }
.ch-order { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; padding: 4px 2px; border-bottom: 1px solid #5a5046; }
.ch-order.ch-active { background: #3e3a2a; }
.ch-order.ch-over { border-top: 2px solid #e0b050; }
.ch-drag { cursor: grab; user-select: none; touch-action: none; }
#ch-body table { border-collapse: collapse; width: 100%; }
#ch-body td { padding: 1px 4px; }
`);
    const tab = el('button', { id: 'ch-tab', class: 'tab', 'data-tab': 'craftinghub' });
    const body = el('div', { id: 'ch-body', hidden: true });

    // ---- the game page -----------------------------------------------------

    // The recipes as the game's own cards show them.
    function cards() {
        return [...document.querySelectorAll('#recipe-list .recipe-card[data-recipe]')].map(card => ({
            key: card.dataset.recipe,
            name: (card.querySelector('.recipe-name') || card).textContent.trim(),
            can: card.dataset.canCraft === 'true',
            locked: card.dataset.locked === 'true',
            materials: [...card.querySelectorAll('.recipe-material[data-item]')].map(m => ({
                item: +m.dataset.item,
                count: +m.dataset.count,
                name: m.textContent.replace(/\s*×\s*\d+\s*$/, '').trim(),
            })),
        }));
    }

    // The tab and body stay in the game's page whatever it re-renders; one of the two bodies shows.
    function attach() {
        const tabs = document.getElementById('tabs');
        const bench = document.getElementById('tab-bench');
        if (!tabs || !bench) return;
        // Copies of the tab or body made by a page that re-wrote its markup are taken out.
        for (const copy of document.querySelectorAll('#ch-tab, #ch-body')) if (copy !== tab && copy !== body) copy.remove();
        if (tab.parentNode !== tabs) tabs.append(tab);
        if (bench.nextSibling !== body) bench.after(body);
        tab.textContent = word('queueTab');
        bench.hidden = state.shown;
        body.hidden = !state.shown;
        for (const button of tabs.querySelectorAll('.tab')) button.classList.toggle('active', (button === tab) === state.shown);
    }

    function card(baseKey) {
        return document.querySelector('#recipe-list .recipe-card[data-recipe="' + CSS.escape(baseKey) + '"]');
    }

    function press(button, what) {
        if (!button) post('diag|no ' + what);
        else if (button.disabled) post('diag|' + what + ' is disabled');
        else button.click();
    }

    // ---- the recipes -------------------------------------------------------

    function rows(view) {
        const have = new Map(view.totals.map(total => [total.item, total.have]));
        return cards().map(recipe => {
            const dyes = view.dyes[recipe.key] || [];
            const shade = dyes.find(dye => dye.key === state.shade[recipe.key]);
            const rowKey = shade ? shade.key : recipe.key;
            const can = recipe.can && (!shade || shade.have >= shade.need);
            const mark = view.marks[rowKey];
            const lacking = recipe.materials.filter(m => have.has(m.item) && have.get(m.item) < m.count)
                .map(m => m.name + ' ×' + (m.count - have.get(m.item)));
            if (shade && shade.have < shade.need) lacking.push(shade.color + ' ×' + (shade.need - shade.have));
            return {
                ...recipe, dyes, rowKey, mark, lacking,
                status: recipe.locked ? 'locked' : can ? 'now' : mark ? 'via' : 'short',
                kept: view.keep.on && [recipe.key, ...dyes.map(dye => dye.key)].some(k => k in view.keep.byKey),
            };
        });
    }

    function recipesPanel(view) {
        const filters = ['all', 'now', 'via', 'short', ...(view.keep.on ? ['kept'] : [])];
        const filter = filters.includes(state.filter) ? state.filter : 'all';
        const text = state.search.trim().toLowerCase();
        const all = rows(view);
        const shown = all.filter(row => (filter === 'kept' ? row.kept : filter === 'all' || row.status === filter)
            && (!text || [row.name, ...row.materials.map(m => m.name)].some(name => name.toLowerCase().includes(text))));
        const filterWords = { all: 'filterAll', now: 'filterNow', via: 'filterVia', short: 'filterShort', kept: 'filterKept' };
        return el('section', {},
            el('h3', {}, word('recipes'), ' ',
                el('span', { class: 'ch-aside' }, say('canMakeCount', all.filter(row => row.status === 'now').length, all.length),
                    shown.length < all.length ? word('listSep') + say('countOf', shown.length, all.length) : '')),
            el('div', { class: 'ch-filters' },
                filters.map(option => el('button', {
                    'data-ch': 'filter', 'data-filter': option, class: filter === option ? 'ch-on' : null,
                    onclick: () => { state.filter = option; draw(); },
                }, word(filterWords[option]))),
                el('input', {
                    type: 'search', 'data-ch': 'search', placeholder: word('search'), value: state.search,
                    oninput: event => { state.search = event.target.value; draw(); },
                }),
                state.search && el('button', {
                    'data-ch': 'clear-search', title: word('clearSearch'), onclick: () => { state.search = ''; draw(); },
                }, '✕')),
            el('div', { class: 'ch-scroll', 'data-ch-scroll': 'recipes' },
                shown.length ? shown.map(row => recipeRow(row, view))
                    : el('p', { class: 'ch-meta' }, state.search ? say('noMatch', state.search) : word('noRecipes'))));
    }

    function recipeRow(row, view) {
        const amount = state.amount[row.key] || 1;
        // Add, chain and keep send the row's key (the shade's once one is picked) and its amount.
        const send = verb => () => post(verb + '|' + key(row.rowKey) + '|' + (state.amount[row.key] || 1));
        const yields = view.yields[row.rowKey];
        const cost = view.stamina && view.stamina.cost[row.rowKey];
        const makes = el('span', {}, yields ? say('makes', amount * yields) : '');
        const bell = view.keep.on && keepButton(row, view, amount, send('keep'));
        const setAmount = value => { state.amount[row.key] = value; draw(); };
        // Typing updates the amount in place: a redraw here would swallow a click on Add.
        const input = el('input', {
            type: 'number', min: 1, max: 9999, 'data-ch': 'count', 'data-key': row.rowKey, value: amount, title: word('amountTip'),
            oninput: event => {
                const typed = state.amount[row.key] = count(event.target.value, amount);
                makes.textContent = yields ? say('makes', typed * yields) : '';
                if (bell && bell.dataset.ch === 'keep') bell.title = say('keepTip', typed);
            },
        });
        const stateText = row.status === 'locked' ? word('locked')
            : row.status === 'now' ? word('canMakeNow')
            : row.status === 'short' ? [word('cannotMake'), row.lacking.length ? word('listSep') + say('shortOf', row.lacking.join(word('itemSep'))) : '']
            : '';
        return el('div', { class: 'ch-recipe ch-' + row.status, 'data-ch-recipe': row.key },
            el('div', {}, el('span', { class: 'ch-name' }, row.name), makes, ' ', el('span', { class: 'ch-state' }, stateText)),
            el('div', { class: 'ch-meta' }, row.materials.map(m => m.name + ' ×' + m.count).join(word('itemSep')),
                cost ? word('listSep') + say('staminaCost', cost) : ''),
            row.mark && el('div', { class: 'ch-mark' }, row.mark),
            row.dyes.length > 0 && el('div', { class: 'ch-row' },
                [{ key: row.key, dye: 0 }, ...row.dyes].map(dye => el('button', {
                    class: 'ch-swatch' + (dye.key === row.rowKey ? ' ch-on' : ''),
                    'data-ch': 'shade', 'data-key': dye.key, 'data-dye': dye.dye,
                    style: dye.hex ? 'background:' + dye.hex : null,
                    title: dye.dye ? say('dyeTip', dye.color, dye.need, dye.have) : word('plainTip'),
                    onclick: () => { state.shade[row.key] = dye.key; draw(); },
                }))),
            !row.locked && el('div', { class: 'ch-row' },
                el('button', { 'data-ch': 'less', 'data-key': row.rowKey, title: word('oneLess'), onclick: () => setAmount(Math.max(1, amount - 1)) }, '−'),
                input,
                el('button', { 'data-ch': 'more', 'data-key': row.rowKey, title: word('oneMore'), onclick: () => setAmount(Math.min(9999, amount + 1)) }, '+'),
                el('button', { 'data-ch': 'add', 'data-key': row.rowKey, title: word('addTip'), onclick: send('add') }, word('add')),
                row.mark && el('button', {
                    'data-ch': 'chain', 'data-key': row.rowKey, title: word('craftChainTip'), onclick: send('chain'),
                }, word('craftChain')),
                bell));
    }

    // The bell: keeps the amount set on the card in stock, or, once kept, shows the count and stops.
    function keepButton(row, view, amount, keep) {
        const target = view.keep.targets.find(t => t.key === row.rowKey);
        if (target) {
            return el('button', {
                'data-ch': 'unkeep', 'data-key': row.rowKey, class: 'ch-on', title: word('keepStopTip'),
                onclick: () => post('unkeep|' + target.item),
            }, bellIcon(), ' ' + target.count);
        }
        return el('button', { 'data-ch': 'keep', 'data-key': row.rowKey, title: say('keepTip', amount), onclick: keep }, bellIcon());
    }

    // ---- the queue and its panels -------------------------------------------

    function queuePanel(view) {
        const queue = view.queue;
        const run = !view.running ? 'idle' : view.paused ? 'paused' : 'crafting';
        return el('section', {},
            el('h3', {}, word('queueTab'), ' ',
                el('span', { class: 'ch-aside' }, word(run), word('listSep'),
                    queue.length ? say(queue.length === 1 ? 'orderOne' : 'orderMany', queue.length) : word('nothingQueued'))),
            el('div', { class: 'ch-row' },
                el('button', {
                    'data-ch': 'start', disabled: !queue.length || (view.running && !view.paused),
                    title: queue.length ? word('craftQueueTip') : word('queueIsEmpty'), onclick: () => post('start'),
                }, word('craftQueue')),
                el('button', { 'data-ch': 'stop', disabled: !view.running, title: word('stopTip'), onclick: () => post('stop') }, word('stop')),
                el('button', { 'data-ch': 'clear', disabled: !queue.length, title: word('clearTip'), onclick: () => post('clear') }, word('clear'))),
            el('div', { id: 'ch-status' }, view.status),
            el('div', { id: 'ch-headsup', hidden: !view.headsUp }, view.headsUp),
            el('ol', { class: 'ch-orders ch-scroll', 'data-ch-scroll': 'queue' },
                queue.length ? queue.map(order => orderRow(order, view)) : el('li', { class: 'ch-meta' }, word('queueEmptyHint'))));
    }

    function orderRow(order, view) {
        const active = view.running && order.id === view.activeId;
        const crafts = el('input', {
            type: 'number', min: 1, max: 9999, 'data-ch': 'amount', 'data-id': order.id, value: order.crafts,
            onchange: event => {
                const crafts = count(event.target.value, 0);
                if (crafts && crafts !== order.crafts) post('amount|' + order.id + '|' + crafts);
                else event.target.value = order.crafts;
            },
        });
        return el('li', { class: 'ch-order ch-' + (order.state || 'none') + (active ? ' ch-active' : ''), 'data-ch-order': order.id },
            el('span', { class: 'ch-drag', 'data-ch': 'drag', title: word('dragTip'), onpointerdown: event => drag(event, order.id) }, '≡'),
            el('span', { class: 'ch-name' }, order.name),
            order.topUp && el('span', { class: 'ch-tag' }, word('topUp')),
            active && !view.paused && el('span', { class: 'ch-tag' }, word('craftingNow')),
            el('span', {}, around(order.crafts === 1 ? 'craftOne' : 'craftMany', crafts)),
            el('span', { class: 'ch-note' }, order.note),
            el('button', { 'data-ch': 'remove', 'data-id': order.id, title: word('removeTip'), onclick: () => post('remove|' + order.id) }, '✕'));
    }

    // Drag by the handle: dropping on another order moves this one to that order's place.
    function drag(event, id) {
        event.preventDefault();
        const orders = () => [...body.querySelectorAll('[data-ch-order]')];
        const under = at => (document.elementFromPoint(at.clientX, at.clientY) || body).closest('[data-ch-order]');
        const move = at => orders().forEach(row => row.classList.toggle('ch-over', row === under(at)));
        const drop = at => {
            document.removeEventListener('pointermove', move);
            document.removeEventListener('pointerup', drop);
            orders().forEach(row => row.classList.remove('ch-over'));
            const target = under(at);
            if (target && target.dataset.chOrder !== String(id)) post('move|' + id + '|' + orders().indexOf(target));
        };
        document.addEventListener('pointermove', move);
        document.addEventListener('pointerup', drop);
    }

    function staminaPanel(view) {
        const stamina = view.stamina;
        if (!stamina) return null;
        const needs = view.queue.reduce((sum, order) => sum + (stamina.cost[order.key] || 0) * order.crafts, 0);
        return el('section', { id: 'ch-stamina', title: word('stamina') },
            el('span', { class: stamina.out ? 'ch-out' : null },
                say('staminaHave', stamina.out ? say('staminaOut', stamina.have) : stamina.have)),
            needs > 0 && el('span', { class: 'ch-meta', title: word('queueNeedsTip') }, word('listSep'), say('queueNeeds', needs)),
            stamina.out && el('div', { class: 'ch-notice' }, word('outOfStamina')));
    }

    function materialsPanel(view) {
        const totals = [...view.totals].sort((a, b) => (b.short > 0) - (a.short > 0));
        const short = totals.filter(total => total.short > 0).length;
        const listed = state.allMaterials ? totals : totals.filter(total => total.short > 0);
        return el('section', { id: 'ch-materials' },
            el('h3', {}, word('materials'), ' ', el('span', { class: 'ch-aside' }, word('materialsAside')), ' ',
                totals.length > 0 && el('span', { class: short ? 'ch-lack' : 'ch-aside' }, short ? say('shortCount', short) : word('allCovered'))),
            totals.length === 0 ? el('div', { class: 'ch-meta' }, word('noMaterials')) : [
                el('table', {}, listed.map(total => el('tr', { 'data-item': total.item },
                    el('td', {}, total.name),
                    el('td', {}, total.need + ' / ' + total.have),
                    el('td', { class: total.short > 0 ? 'ch-lack' : 'ch-meta' }, total.short > 0 ? say('shortN', total.short) : word('enough'))))),
                el('button', {
                    'data-ch': 'show-all', class: state.allMaterials ? 'ch-on' : null, title: word('materialsTip'),
                    onclick: () => { state.allMaterials = !state.allMaterials; draw(); },
                }, say('showAll', totals.length)),
            ]);
    }

    function keepPanel(view) {
        if (!view.keep.on) return null;
        const targets = view.keep.targets;
        return el('section', { id: 'ch-keep' },
            el('h3', {}, word('keepInStock'), ' ', el('span', { class: 'ch-aside' }, word('keepInStockAside'))),
            targets.length === 0 ? el('div', { class: 'ch-meta' }, word('nothingKept')) :
                el('table', {}, targets.map(target => el('tr', { 'data-item': target.item },
                    el('td', {}, target.name),
                    el('td', { class: target.have != null && target.have < target.count ? 'ch-lack' : null },
                        (target.have ?? '–') + ' / ' + target.count),
                    el('td', {}, el('button', {
                        'data-ch': 'unkeep', 'data-item': target.item, title: say('unkeepTip', target.name),
                        onclick: () => post('unkeep|' + target.item),
                    }, '✕'))))));
    }

    // ---- drawing -----------------------------------------------------------

    // Draws the whole tab anew; the focused field (with what is typed in it) and the scroll
    // positions carry over, so a redraw while the player types loses nothing.
    function draw() {
        attach();
        const focus = body.contains(document.activeElement) ? document.activeElement : null;
        const held = focus && { ch: focus.dataset.ch, key: focus.dataset.key, id: focus.dataset.id, value: focus.value, at: focus.selectionStart };
        const scrolls = [...body.querySelectorAll('[data-ch-scroll]')].map(box => [box.dataset.chScroll, box.scrollTop]);
        const view = state.view;
        body.replaceChildren(recipesPanel(view),
            el('div', {}, queuePanel(view), staminaPanel(view), materialsPanel(view), keepPanel(view)));
        for (const [name, top] of scrolls) {
            const box = body.querySelector('[data-ch-scroll="' + name + '"]');
            if (box) box.scrollTop = top;
        }
        if (held && held.ch) {
            const again = [...body.querySelectorAll('[data-ch="' + held.ch + '"]')]
                .find(node => node.dataset.key === held.key && node.dataset.id === held.id);
            if (again) {
                if (again.tagName === 'INPUT') again.value = held.value;
                again.focus();
                if (held.at != null) again.setSelectionRange(held.at, held.at);
            }
        }
    }

    // Redraws when the game re-renders its workbench (new recipe cards, or our nodes taken out);
    // the tab's own changes are left alone.
    const watcher = new MutationObserver(records => {
        const theirs = records.some(record => !body.contains(record.target) && !tab.contains(record.target)
            && record.target.closest && record.target.closest('#workbench'));
        if (theirs || !tab.isConnected || !body.isConnected) draw();
    });

    function switchTab(event) {
        const button = event.target.closest && event.target.closest('#tabs .tab');
        if (!button) return;
        state.shown = button === tab;
        attach();
    }

    window.__craftinghub = {
        setData(view) {
            state.view = view;
            draw();
        },

        act(what, arg) {
            if (what === 'recipe') {
                const [baseKey, shade] = Object.entries(state.view.dyes)
                    .flatMap(([base, dyes]) => dyes.filter(dye => dye.key === arg).map(dye => [base, dye.dye]))[0] || [arg, 0];
                const pick = card(baseKey);
                press(pick && pick.querySelector('button.recipe-pick'), 'recipe card ' + baseKey);
                // Looked up again: the pick may have re-rendered the card.
                if (shade) press(card(baseKey) && card(baseKey).querySelector('button.swatch[data-dye="' + shade + '"]'), 'swatch ' + shade + ' on ' + baseKey);
            } else if (what === 'craft') {
                const input = document.querySelector('input#craft-count');
                if (!input) return post('diag|no craft count input');
                // The native setter, so a page framework watching the field sees the new value.
                Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set.call(input, String(arg));
                input.dispatchEvent(new Event('input', { bubbles: true }));
                input.dispatchEvent(new Event('change', { bubbles: true }));
                press(document.querySelector('button#craft-button'), 'craft button');
            } else if (what === 'confirm') {
                press(document.querySelector('button#confirm-result'), 'result confirm button');
            }
        },

        // Takes this install out of the page, for the next install to replace it; gives its state.
        remove() {
            watcher.disconnect();
            document.removeEventListener('click', switchTab, true);
            tab.remove();
            body.remove();
            style.remove();
            const bench = document.getElementById('tab-bench');
            if (bench) bench.hidden = false;
            return state;
        },
    };

    document.head.append(style);
    document.addEventListener('click', switchTab, true);
    watcher.observe(document.body, { childList: true, subtree: true, attributes: true, attributeFilter: ['data-can-craft', 'data-locked', 'data-count'] });
    if (!document.getElementById('tabs')) post('diag|no #tabs in the workbench page');
    draw();
    post('ready');
})();

/*
 * Forecasts a whole crafting queue against one stock snapshot without changing it. Plan walks
 * every order in queue order through one QueueWalk, so each order sees only what earlier orders
 * left, then collects per-order outlooks, material totals and the first warning line. Split
 * replays the same walk over the existing queue, then breaks a new order into the intermediate
 * crafts it needs, followed by the order itself. QueueWalk holds the shared running stock and
 * shortfall, so its Order calls must follow queue order and finish before Totals is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core;

// The queue's whole future, known before anything is pressed.
//
// The queue runs in order, so the books are kept in order too: each order is told where the stock
// stands when its turn comes, after every order ahead of it has taken its share.
//
// Pure: the queue, the recipe book and a snapshot of stock go in, the outlook comes out.
public static class QueueForecast
{
    // Order matters because the match is first-come, first-served: earlier orders take their share
    // of stock before later ones are walked.
    public static QueueOutlook Plan(
        IReadOnlyList<QueueEntry> queue, RecipeBook book, IReadOnlyDictionary<int, int> stock,
        IReadOnlyList<KeepTarget> kept, int maxDepth, System.Func<int, string> itemName, bool isChinese = false)
    {
        var walk = new QueueWalk(book, stock, kept, maxDepth, itemName, isChinese);
        // ToList forces every Order call to run now, in queue order. Without it, Zip and Totals
        // would read a lazy sequence, so the walk would run again and take stock twice, or Totals
        // would run before any pulls.
        var outlook = queue.Select(walk.Order).ToList();
        // Each order is paired with its own outlook, and only the first non-empty warning is kept.
        // If no order is short, locked or unlisted, the result is an empty string.
        var headsUp = queue.Zip(outlook, (order, o) => HeadsUp(order, o, isChinese)).FirstOrDefault(line => line.Length > 0) ?? "";
        return new QueueOutlook(outlook, walk.Totals(), headsUp);
    }

    // Splits `order` into the parts it has to make on the way plus the order itself.
    //
    // The orders ahead of it keep their claims, walked in `queue` order the way `Plan`'s outlook
    // walks. An unknown or locked recipe, or one the stock left by the queue cannot cover, is
    // answered as-is; otherwise every part crafted before the last step becomes its own order,
    // with runs of the same recipe added together, followed by the original order.
    public static IReadOnlyList<NewOrder> Split(
        IReadOnlyList<QueueEntry> queue, RecipeBook book, IReadOnlyDictionary<int, int> stock,
        IReadOnlyList<KeepTarget> kept, int maxDepth, NewOrder order)
    {
        var target = book.Find(order.Key);
        if (target is null || target.IsLocked) { return new[] { order }; }

        // Item names are blank because a split never renders notes.
        var walk = new QueueWalk(book, stock, kept, maxDepth, _ => "", false);
        // Walking the whole queue first leaves only the stock the queued orders do not claim.
        foreach (var head in queue) { walk.Order(head); }

        // No keep floor is passed here, so a split is planned against all remaining stock, even if
        // the order is a top-up.
        var batch = walk.Next(target, order.Crafts);
        // If even the remaining stock is short, no parts are proposed and the caller gets back
        // just the original order.
        if (batch.Missing.Count > 0) { return new[] { order }; }

        // The last step is this order's own recipe; every step before it is a part.
        var parts = batch.Steps.Take(batch.Steps.Count - 1);
        // Steps using the same recipe become one order, placed where that recipe first appears;
        // for example, steps A x2, B x1, A x3 become A x5 then B x1.
        var split = QueueWalk.Merged(parts).Select(step => new NewOrder(step.Key, step.Name, step.Crafts)).ToList();
        // The original order goes last, after every part it depends on.
        split.Add(order);
        return split;
    }

    // The warning line for an order that is short, locked or not listed; nothing otherwise.
    private static string HeadsUp(QueueEntry order, OrderOutlook outlook, bool isChinese) => outlook.State switch
    {
        OrderState.Short => Texts.HeadsUpShort.Say(isChinese, order.Name, outlook.Note.Substring(Texts.NoteShort.Say(isChinese, "").Length)),
        OrderState.Locked => Texts.HeadsUpLocked.Say(isChinese, order.Name),
        OrderState.NotListed => Texts.HeadsUpNotListed.Say(isChinese, order.Name),
        _ => "",
    };

    // The walk an outlook and a split both read from: the queue's pulls kept in the order `Order`
    // ran them, so any order walked after them finds that stock gone.
    private sealed class QueueWalk
    {
        private readonly RecipeBook _book;
        /// <summary>
        /// This is the untouched starting snapshot; Totals compares it with _left to work out what
        /// was spent.
        /// </summary>
        private readonly IReadOnlyDictionary<int, int> _stock;
        private readonly IReadOnlyList<KeepTarget> _kept;
        private readonly int _maxDepth;
        private readonly System.Func<int, string> _itemName;
        private readonly bool _isChinese;

        // What is left after the orders walked so far, and what those orders came up short of.
        private readonly Dictionary<int, int> _left;
        /// <summary>
        /// This holds each item's shortfall, summed over every order walked so far.
        /// </summary>
        private readonly Dictionary<int, int> _missing = new();

        public QueueWalk(
            RecipeBook book, IReadOnlyDictionary<int, int> stock, IReadOnlyList<KeepTarget> kept,
            int maxDepth, System.Func<int, string> itemName, bool isChinese)
        {
            _book = book;
            _stock = stock;
            _kept = kept;
            _maxDepth = maxDepth;
            _itemName = itemName;
            _isChinese = isChinese;
            // A mutable copy is made, so the running stock can drop while the caller's dictionary
            // stays as it was.
            _left = stock.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        // The walk's answer for `order` at the stock the orders ahead of it have left it.
        public OrderOutlook Order(QueueEntry order)
        {
            var recipe = _book.Find(order.Key);
            if (recipe is null) { return new OrderOutlook(order.Id, OrderState.NotListed, Texts.NoteNotListed.Pick(_isChinese)); }
            if (recipe.IsLocked) { return new OrderOutlook(order.Id, OrderState.Locked, Texts.NoteLocked.Pick(_isChinese)); }

            // Only top-up orders must leave the Keep targets' amounts untouched; other orders may
            // use all of the stock.
            var floor = order.IsTopUp ? KeptStock.Floor(_kept) : null;
            var walk = CraftPlanner.Walk(_book, _left, recipe, order.Crafts, _maxDepth, floor);
            // Every step before the last is an intermediate craft that the order makes on the way.
            var made = Merged(walk.Steps.Take(walk.Steps.Count - 1));

            // Stock is taken even when the order falls short, so later orders find what this one
            // used up.
            TakeFromStock(walk);
            Count(walk.Missing);

            // A shortfall outranks intermediate crafts: an order that is both short and has
            // sub-crafts reads as Short.
            if (walk.Missing.Count > 0)
            {
                return new OrderOutlook(order.Id, OrderState.Short, Texts.NoteShort.Say(_isChinese, Missing(walk.Missing)));
            }

            // An order that needs no intermediate crafts is Ready.
            return made.Count > 0
                ? new OrderOutlook(order.Id, OrderState.MakesFirst, Texts.MakesFirst.Say(_isChinese, Texts.Join(_isChinese, made.Select(step => $"{step.Name} x{step.Crafts}"))))
                : new OrderOutlook(order.Id, OrderState.Ready, Texts.Ready.Pick(_isChinese));
        }

        // What would answer `target` this many times on the books as the queue has left them.
        public CraftWalk Next(Recipe target, int crafts) => CraftPlanner.Walk(_book, _left, target, crafts, _maxDepth, null);

        // What the queue's orders need between them and what the books answered with, for every item a
        // pull touched, short pulls first, then one alphabetical list. `Need` is what was taken from
        // stock plus what fell short.
        public IReadOnlyList<MaterialTotal> Totals() =>
            _stock.Keys.Union(_missing.Keys)
                .Select(Total)
                .Where(total => total.Need > 0)
                .OrderBy(total => total.Short <= 0 ? 1 : 0)
                .ThenBy(total => total.Name, System.StringComparer.Ordinal)
                .ThenBy(total => total.ItemId)
                .ToList();

        /// <summary>
        /// Need is what was spent plus what was short. For example, with 10 in stock, 3 left and 2
        /// short, spent is 7 and Need is 9. Max keeps spent at zero when more is left than was in
        /// stock.
        /// </summary>
        private MaterialTotal Total(int itemId)
        {
            var have = _stock.GetValueOrDefault(itemId);
            var shortBy = _missing.GetValueOrDefault(itemId);
            var spent = System.Math.Max(0, have - _left.GetValueOrDefault(itemId));
            return new MaterialTotal(itemId, _itemName(itemId), spent + shortBy, have, shortBy);
        }

        // The stock an order's walk left behind becomes what the next order finds.
        private void TakeFromStock(CraftWalk walk)
        {
            // Only the items the walk reports are overwritten; every other item keeps its running
            // amount.
            foreach (var (itemId, amount) in walk.Left) { _left[itemId] = amount; }
        }

        private void Count(IReadOnlyDictionary<int, int> missing)
        {
            // Shortfalls add up across orders, so two orders each short by 2 of an item give 4.
            foreach (var (itemId, n) in missing) { _missing[itemId] = _missing.GetValueOrDefault(itemId) + n; }
        }

        /// <summary>
        /// Items are listed by id, so the note reads the same on every run.
        /// </summary>
        private string Missing(IReadOnlyDictionary<int, int> missing) =>
            Texts.Join(_isChinese, missing.OrderBy(pair => pair.Key).Select(pair => $"{_itemName(pair.Key)} x{pair.Value}"));

        // The runs an order's own walk makes before its last step, with the same recipe's runs added
        // together, so two rows never each read as a separate batch of one recipe.
        public static List<MadeOnTheWay> Merged(IEnumerable<CraftStep> steps)
        {
            var made = new List<MadeOnTheWay>();
            foreach (var step in steps) { AddTo(made, new MadeOnTheWay(step.Recipe.Key, step.Recipe.Name, step.Crafts)); }
            return made;
        }

        private static void AddTo(List<MadeOnTheWay> made, MadeOnTheWay step)
        {
            // This is a linear search, so merged rows keep the order in which each recipe first
            // appeared.
            var at = made.FindIndex(entry => entry.Key == step.Key);
            // The record is replaced with a copy whose Crafts is increased, because the with
            // expression does not change the existing element.
            if (at >= 0) { made[at] = made[at] with { Crafts = made[at].Crafts + step.Crafts }; return; }
            made.Add(step);
        }
    }
}

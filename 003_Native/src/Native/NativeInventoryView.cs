/*
 * Caches the latest full item-stack list so later views can refer to it by revision instead of
 * resending it. Without an integer inventoryRevision, the inline itemStacks are returned as they
 * are. With one, a view carrying stacks replaces the cache, while a view without stacks must match
 * the cached epoch, hero and revision exactly.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace Zalvono.LabMap
{
    internal sealed class NativeInventoryView
    {
        string epoch, actor; long revision; JArray rows;
        internal JArray Observe(JObject view)
        {
            JArray row = view["itemStacks"] as JArray;
            var ticket = view["inventoryRevision"];
            if (ticket == null || ticket.Type != JTokenType.Integer) return row ?? throw new InvalidDataException("Missing item stacks.");
            long ordinal = (long)view["inventoryRevision"]; string stream = (string)view["streamEpoch"]; string hero = (string)view["heroId"];
            // The inventory revision must lie between 1 and the view's own revision; for example,
            // 5 against revision 4 is rejected.
            if (ordinal < 1 || ordinal > (long)view["revision"] || string.IsNullOrEmpty(stream) || string.IsNullOrEmpty(hero)) throw new InvalidDataException("Invalid inventory reference.");
            if (row != null) { rows = row; epoch = stream; actor = hero; revision = ordinal; }
            else if (rows == null || stream != epoch || actor != hero || revision != ordinal) throw new InvalidDataException("Unknown inventory reference.");
            return rows;
        }
    }
}

/*
 * Names the three placement outcomes for crafting now: front, behind the head, or refused.
 */

namespace CraftingHub.Core;

public enum CraftNowPlace
{
    Front,
    BehindHead,
    Refused,
}

/*
 * Names the three placement outcomes for crafting now: front, behind the head, or refused.
 */
using CraftingHub.Game;

namespace CraftingHub.Core;

public enum CraftNowPlace
{
    Front,
    BehindHead,
    Refused,
}

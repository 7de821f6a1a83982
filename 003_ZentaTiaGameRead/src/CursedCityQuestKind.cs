/*
 * Enumerates three cursed city quest kinds, numbered implicitly from zero in declaration order.
 */
using System.Text.Json;

namespace ZentaTia.GameRead;

public enum CursedCityQuestKind
{
    Stages,
    Awakened,
    Amius
}

/*
 * Assigns explicit values 2 and 3, so default zero matches no named member.
 */
using System.Text.Json;

namespace ZentaTia.GameRead;

public enum WeeklyClanBossKind
{
    Hydra = 2,
    Chimera = 3
}

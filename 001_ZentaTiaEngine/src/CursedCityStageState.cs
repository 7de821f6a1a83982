/*
 * Progress states of a Cursed City stage: closed, open or cleared.
 */
namespace ZentaTia.Engine;

public enum CursedCityStageState
{
    Closed = 0,
    Open = 1,
    Cleared = 2,
}

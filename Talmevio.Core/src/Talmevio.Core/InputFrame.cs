/*
 * Immutable record with required SongSeconds; every other member is optional, defaulting to zero,
 * false or null.
 */
namespace Talmevio.Core
{
    public sealed record InputFrame(
        double SongSeconds,
        int Frets = 0,
        bool Strum = false,
        bool Activate = false,
        double Whammy = 0,
        byte? WhammyAxis = null,
        int? StrumDirection = null,
        bool StateOnly = false,
        int? TouchPressed = null,
        bool TouchSweep = false);
}

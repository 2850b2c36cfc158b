/*
 * Which futures positions the trades grid shows; the values follow the order of cboFilterFutGrid
 * (All, Open, Closed), and All, the default, shows every position.
 */
namespace GallaVia
{
    public enum TFuturesGridFilterMode
    {
        All,
        Open,
        Closed
    }
}

/*
 * One statistic over a set of readouts. StatisticBase implements it; nothing calls through the
 * interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IStatisticPice
    {
    }
}

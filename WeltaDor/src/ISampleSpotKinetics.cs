/*
 * Result of a kinetic fit of one spot. SampleSpotKineticsBase implements it, and
 * SampleSpotDisplayModel forwards it to its kinetics object; nothing calls through the interface,
 * so it declares no members.
 */
namespace WeltaDor
{
    public interface ISampleSpotKinetics
    {
    }
}

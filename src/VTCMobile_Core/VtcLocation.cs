/*
 * Holds a latitude and a longitude as two settable double properties.
 */
namespace VTCMobile_Core
{
    public class VtcLocation
    {
        public VtcLocation()
        { }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

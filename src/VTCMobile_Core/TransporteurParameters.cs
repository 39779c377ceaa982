using System.Json;

namespace VTCMobile_Core
{
    /// <summary>
    /// Carrier options. A null IsPlateform means the value was not given, which is not the same as
    /// false.
    /// </summary>
    public class TransporteurParameters
    {
        public TransporteurParameters()
        {
        }

        // Cette class peut contenir d'autres parametres utiles non utilise dans l'application actuellement

        #region Properties

        public bool? IsPlateform { get; set; }    // si true alors l'app est une plateforme d'interfacage avec plusieurs societes

        public string DriverSignupUrl { get; set; }

        #endregion

    }
}

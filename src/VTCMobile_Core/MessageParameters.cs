/*
 * Plain holder for two messages, one for travelers and one for drivers, each with a title, a text
 * and an enabled flag; it has no logic of its own.
 */
namespace VTCMobile_Core
{
    public class MessageParameters
    {
        public MessageParameters()
        {
        }

        #region Properties

        public string TravelerTitle { get; set; }               // message_passager/title
        public string TravelerText { get; set; }                // message_passager/text
        /// <summary>
        /// Nullable, so null is a third state beside true and false.
        /// </summary>
        public bool? TravelerEnabled { get; set; }              // message_passager/enabled

        public string DriverTitle { get; set; }                 // message_chauffeur/title
        public string DriverText { get; set; }                  // message_chauffeur/text
        public bool? DriverEnabled { get; set; }                // message_chauffeur/enabled

        #endregion

    }
}

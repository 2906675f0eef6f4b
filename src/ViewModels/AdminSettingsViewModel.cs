using SYNEMEX.PDL.TrainingManager.Domain;
using System;
using System.Web;

namespace TrainingManager.ViewModels
{
    /// <summary>
    /// The threshold is read from the base settings; the setter discards the value.
    /// </summary>
    public class AdminSettingsViewModel : AdminSettingsIdentifiable
    {
        /// <summary>
        /// The range allows 0 to 52 weeks, so at most two digits. The regex check applies to the
        /// value's text form.
        /// </summary>
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([0-9]*)$", ErrorMessage = "* Please only enter numbers")]
        [System.ComponentModel.DataAnnotations.Range(0, 52, ErrorMessage = "The expiry warning cannot be longer than 52 weeks")]
        public int ExpiryWarningWeekThreshold { get { return base.GetWeeksExpiry(); } set { /*Save not done thought View*/ } }
    }
}

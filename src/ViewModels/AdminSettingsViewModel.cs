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
        /// The range allows 0 to 52 weeks. The regex and length checks apply to the value's text
        /// form, at most two digits.
        /// </summary>
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([0-9]*)$", ErrorMessage = "* Please only enter numbers")]
        [System.ComponentModel.DataAnnotations.Range(0, 52, ErrorMessage = "The expiry warning cannot be longer than 52 weeks")]
        [System.ComponentModel.DataAnnotations.StringLength(2, ErrorMessage = "* Please enter no more than {1} characters")]
        public int ExpiryWarningWeekThreshold { get { return base.GetWeeksExpiry(); } set { /*Save not done thought View*/ } }
    }
}

/*
 * Carries a keyword search: a term of up to 150 characters with no angle brackets or backslashes,
 * the page number and page size, and the keywords found.
 */
using System.Collections.Generic;
using SYNEMEX.PDL.Keywords.Domain;

namespace TrainingManager.ViewModels
{
    public class KeywordsListViewModel
    {
        [System.ComponentModel.DataAnnotations.StringLength(150, ErrorMessage = "* Maximum of {1} characters")]
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^<>\\]*)$", ErrorMessage = "* Contains invalid characters")]
        public string SearchTerm { get; set; }
        public int PageNum { get; set; }
        public int PageSize { get; set; }
        public IEnumerable<SYNEMEX.PDL.Keywords.Domain.Keywords> Keywords { get; set; }
    }
}

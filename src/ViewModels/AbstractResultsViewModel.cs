/*
 * Base for paged result view models: it holds the paging state and routing fields a view needs for
 * next and previous links, plus helpers that clamp a page number and cut one page out of a full
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TrainingManager.ViewModels
{
    public abstract class AbstractResultsViewModel : IAbstractResultsViewModel
    {
        //Used to build next prev in views
        public int? PageNumber { get; set; }
        public int TotalResults { get; set; }
        public int TotalPages { get; set; }
        public bool Searched { get; set; }
        public int? MaxPagination { get; set; }

        /// <summary>
        /// Works on the passed viewModel, not on this instance. It clamps PageNumber to between 1
        /// and the last page, which is the ceiling of numResults over numToDisplay: for 45 results
        /// at 10 per page the last page is 5, so 7 becomes 5. With zero results the last page is 0,
        /// and PageNumber ends as 0.
        /// </summary>
        public AbstractResultsViewModel SetupPagination(AbstractResultsViewModel viewModel, double numResults, int numToDisplay)
        {
            //Can't go less than 1
            if (viewModel.PageNumber < 1 || viewModel.PageNumber == null)
            {
                viewModel.PageNumber = 1;
            }

            int? lastPage = (int)Math.Ceiling(numResults / numToDisplay);

            //Reset to max pages if pageNum is exsessive
            if (lastPage <= viewModel.PageNumber)
            {
                viewModel.PageNumber = lastPage;
            }

            return viewModel;
        }

        public IEnumerable<AbstractResultsViewModel> GetViewModelsByPageNumber(IEnumerable<AbstractResultsViewModel> ienumAbstractResultsViewModel, int pageNumber, int numToDisplay)
        {
            var vmList = ienumAbstractResultsViewModel.ToList();

            if (vmList.Any())
            {
                // Page 3 at 10 per page skips 20 items, and amount is what remains, capped at
                // numToDisplay. A pageNumber below 1 or past the last page makes GetRange throw.
                var skip = (numToDisplay * pageNumber) - numToDisplay;
                var remaining = vmList.Count - skip;
                var amount = remaining > numToDisplay ? numToDisplay : remaining;
                var pageOfViewModels = vmList.GetRange(skip, amount);

                return pageOfViewModels.Take(numToDisplay);
            }
            else return vmList;
        }

        public string Action { get; set; }
        public string Controller { get; set; }
        public string FormName { get; set; }
    }
}

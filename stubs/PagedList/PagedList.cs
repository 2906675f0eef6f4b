// Stand-in for the PagedList NuGet package (not served here): IPagedList<T>, PagedList<T> and
// ToPagedList(pageNumber, pageSize), holding one 1-based page of a sequence and its paging numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PagedList
{
    public interface IPagedList
    {
        int PageNumber { get; }
        int PageSize { get; }
        int PageCount { get; }
        int TotalItemCount { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public interface IPagedList<out T> : IPagedList, IEnumerable<T>
    {
    }

    public class PagedList<T> : IPagedList<T>
    {
        private readonly List<T> _page;

        public PagedList(IEnumerable<T> source, int pageNumber, int pageSize)
        {
            if (pageNumber < 1) throw new ArgumentOutOfRangeException("pageNumber", pageNumber, "PageNumber cannot be below 1.");
            if (pageSize < 1) throw new ArgumentOutOfRangeException("pageSize", pageSize, "PageSize cannot be less than 1.");
            // The whole source is read into a list and counted here, while the package pages an
            // IQueryable in its query with Count, Skip and Take, so a database source is read in
            // full.
            var all = source == null ? new List<T>() : source as IList<T> ?? source.ToList();
            PageNumber = pageNumber;
            PageSize = pageSize;
            TotalItemCount = all.Count;
            PageCount = TotalItemCount > 0 ? (int)Math.Ceiling(TotalItemCount / (double)pageSize) : 0;
            _page = all.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
        }

        public int PageNumber { get; private set; }
        public int PageSize { get; private set; }
        public int PageCount { get; private set; }
        public int TotalItemCount { get; private set; }
        public bool HasPreviousPage { get { return PageNumber > 1; } }
        public bool HasNextPage { get { return PageNumber < PageCount; } }

        public IEnumerator<T> GetEnumerator() { return _page.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageNumber, int pageSize)
        {
            return new PagedList<T>(source, pageNumber, pageSize);
        }
    }
}

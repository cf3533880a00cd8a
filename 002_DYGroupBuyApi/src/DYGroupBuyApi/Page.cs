/*
 * Holds paging state for a list of T: page index and size, cursor values, a POI id and name pair,
 * the item lists and the totals. Setting TotalCount recomputes TotalPage from the current
 * PageSize, so set PageSize first or the page count is based on the default of 20. TotalPage is
 * clamped so it never reports fewer than one page.
 */
using System.Collections.Generic;

namespace DYGroupBuyApi
{
    public class Page<T>
    {

        /// <summary>
        /// Items starts as an empty list, so callers can add to it without a null check. DataList
        /// is not set here and stays null until assigned.
        /// </summary>
        public Page()
        {
            Items = new List<T>();
            pageSize = 20;
        }

        private int totalCount;

        int pageIndex = 1;

        public int PageIndex
        {
            get
            {
                return pageIndex;
            }
            set
            {
                pageIndex = value;
            }
        }

        /// <summary>
        /// 游标值
        /// </summary>
        string _cursorValue = "0";
        /// <summary>
        /// Starts as the string "0" rather than null or empty.
        /// </summary>
        public string CursorValue
        {
            get
            {
                return _cursorValue;
            }
            set
            {
                _cursorValue = value;
            }
        }
        string _poiIDValue = "";
        public string PoiIDValue
        {
            get
            {
                return _poiIDValue;
            }
            set
            {
                _poiIDValue = value;
            }
        }
        string _poiIDName = "";
        public string PoiIDName
        {
            get
            {
                return _poiIDName;
            }
            set
            {
                _poiIDName = value;
            }
        }

        /// <summary>
        /// 游标值
        /// </summary>
        Dictionary<int, string> _cursor = new Dictionary<int, string>();
        /// <summary>
        /// The dictionary starts empty but is never null unless a caller assigns null.
        /// </summary>
        public Dictionary<int, string> Cursors
        {
            get
            {
                return _cursor;
            }
            set
            {
                _cursor = value;
            }
        }

        int pageSize = 20;

        public int PageSize
        {
            get
            {
                return pageSize;
            }
            set
            {
                pageSize = value;
            }
        }

        int totalPage = 1;

        public int TotalPage
        {
            get
            {
                return totalPage;
            }
            set
            {
                // Any value below 1, such as 0 from an empty result, is stored as 1.
                totalPage = value < 1 ? 1 : value;
            }

        }

        public int TotalCount
        {
            get
            {
                return totalCount;
            }
            set
            {
                totalCount = value;
                // With a count of zero or less, TotalPage keeps its previous value instead of
                // being recomputed.
                if (totalCount > 0)
                {
                    // Ceiling division: 45 items at PageSize 20 gives 45 / 20 = 2 with remainder
                    // 5, so 3 pages, while 40 items gives exactly 2. A PageSize of zero throws
                    // DivideByZeroException here.
                    TotalPage = totalCount % PageSize == 0 ? totalCount / PageSize : totalCount / PageSize + 1;
                }
            }
        }

        List<T> items;
        public List<T> Items
        {
            get
            {
                return items;
            }
            set
            {
                items = value;
            }
        }
        /// <summary>
        /// A separate list from Items, and nothing in this class keeps the two in sync.
        /// </summary>
        public List<T> DataList { get; set; }
    }
}

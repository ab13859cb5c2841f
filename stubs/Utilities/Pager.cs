// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System.Collections.Generic;

namespace Wlniao.Data
{
    /// <summary>One page of a listing; a missing page or size gives the first page of 20 rows.</summary>
    public class Pager<T>
    {
        int _page, _size;
        public int page { get => _page < 1 ? 1 : _page; set => _page = value; }
        public int size { get => _size < 1 ? 20 : _size; set => _size = value; }
        public int index => page;
        public int skip => (index - 1) * size;
        public int total { get; set; }
        public List<T> rows { get; set; } = new List<T>();
        public string message { get; set; }
    }
}

using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace Zetetic.Ldap
{
    /// <summary>
    /// Runs one search page by page with the paged results control, following the server's
    /// cookie until it sends an empty one, and yields every entry.
    /// </summary>
    public class PagingHelper
    {
        public PagingHelper()
        {
            PageSize = 500;
            Scope = SearchScope.Subtree;
        }

        public LdapConnection Connection { get; set; }

        public string DistinguishedName { get; set; }

        public string Filter { get; set; }

        public string[] Attrs { get; set; }

        public SearchScope Scope { get; set; }

        public int PageSize { get; set; }

        /// <summary>
        /// The most pages to fetch; 0 fetches them all.
        /// </summary>
        public int MaxPages { get; set; }

        public IEnumerable<SearchResultEntry> GetResults()
        {
            var request = new SearchRequest(DistinguishedName, Filter, Scope, Attrs);
            var pageRequest = new PageResultRequestControl(PageSize);
            request.Controls.Add(pageRequest);

            int pages = 0;
            do
            {
                var response = (SearchResponse)Connection.SendRequest(request);
                pages++;

                pageRequest.Cookie = new byte[0];
                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is PageResultResponseControl pageResponse)
                    {
                        pageRequest.Cookie = pageResponse.Cookie;
                        break;
                    }
                }

                foreach (SearchResultEntry entry in response.Entries)
                {
                    yield return entry;
                }
            } while (pageRequest.Cookie.Length > 0 && (MaxPages == 0 || pages < MaxPages));
        }
    }
}

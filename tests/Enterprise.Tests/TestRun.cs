using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The tests share one process: its config file, the signed-in session, the message-box hook and the
// stand-in servers. They run one at a time, the site's and then the cube viewer's last: once the site's
// classes have run, and once the viewer has saved the process's config file (as it does its own), Mono
// no longer reads the settings from the test's config file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Enterprise.Tests.CubeViewerLast", "Enterprise.Tests")]

namespace Enterprise.Tests
{
    public class CubeViewerLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == "CubeViewer" ? 2 : c.DisplayName.Contains(".Site.") ? 1 : 0);
    }
}

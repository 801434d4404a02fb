/*
 * Checks that HelpKeywordRoute.File maps a keyword to the same page file whatever its letter case,
 * and gives the empty keyword a page of its own.
 */
namespace Translator.Core.Tests;

public class HelpKeywordRouteTests
{
    [Fact]
    public void File_RoutesEveryCaseOfAKeywordToItsHashedPage()
    {
        Assert.Equal("kb7251935299bfbdb.htm", HelpKeywordRoute.File("Index"));
        Assert.Equal("kb7251935299bfbdb.htm", HelpKeywordRoute.File("index"));
        Assert.Equal("kb7251935299bfbdb.htm", HelpKeywordRoute.File("INDEX"));
        Assert.Equal("kcbf29ce484222325.htm", HelpKeywordRoute.File(""));
    }
}

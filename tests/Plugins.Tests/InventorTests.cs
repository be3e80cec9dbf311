using Finkit.ManicTime.Common.Win32.COM;
using Host.Inventor;

namespace Plugins.Tests;

/// <summary>
/// The collection keeps these tests from running in parallel with others that touch the static
/// RunningObjects table.
/// </summary>
[Collection(TestHost.DesktopCollection)]
public class InventorTests
{
    [Fact]
    public void Document_is_the_active_document_and_the_cached_one_while_busy()
    {
        var inventor = new InventorApplication { ActiveDocument = new InventorDocument { FullFileName = "/parts/Bracket.ipt" } };
        MarshalEx.RunningObjects["Inventor.Application"] = inventor;
        try
        {
            var host = TestHost.Load();

            var document = host.Document("Inventor", "Bracket");
            Assert.Equal(("Bracket.ipt", "/parts/Bracket.ipt", "file"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));

            // While the application is busy, the document last read is returned, provided the
            // title still matches it.
            inventor.Busy = true;
            Assert.Equal("/parts/Bracket.ipt", host.Document("inventor", "Bracket").DocumentName);
            Assert.Null(host.Document("inventor", "Housing"));
            Assert.Null(host.Document("notepad", "Bracket"));

            // Once the application is gone, no cached document is returned.
            MarshalEx.RunningObjects.Remove("Inventor.Application");
            Assert.Null(host.Document("inventor", "Bracket"));
        }
        finally
        {
            // Removes the entry even after a failed assertion, so it cannot leak into later tests.
            MarshalEx.RunningObjects.Remove("Inventor.Application");
        }
    }
}

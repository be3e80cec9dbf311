namespace Plugins.Tests;

public class FileExplorerTests
{
    [Fact]
    public void Document_is_the_folder_whose_full_path_is_the_title()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestHost.Root, "Invoices"));
        var host = TestHost.Load();

        var document = host.Document("Explorer", folder.FullName);
        Assert.Equal(("Invoices", folder.FullName, "folder"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // A title that is not a full path yields no document.
        Assert.Null(host.Document("explorer", "Invoices"));
    }
}

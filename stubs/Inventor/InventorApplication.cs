// Stand-in for the running CAD program (Inventor.Application): only the members the retriever reads.
// Its state comes from the host stand-in's desktop file or from a test.
using System.Runtime.InteropServices;

namespace Host.Inventor;

public class InventorApplication
{
    private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);

    /// <summary>While busy, the program refuses calls as a COM server does.</summary>
    public bool Busy { get; set; }

    private InventorDocument activeDocument;

    public InventorDocument ActiveDocument
    {
        get => Busy ? throw new COMException("The application is busy", RPC_E_SERVERCALL_RETRYLATER) : activeDocument;
        set => activeDocument = value;
    }
}

public class InventorDocument
{
    public string FullFileName { get; set; }
}

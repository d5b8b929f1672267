// COM interop declarations of the Windows shell ("Microsoft Shell Controls And Automation"),
// written from the calls in 033 DialogEx.GetFolderName: the members it calls, as dispatch
// interfaces (late bound by name). On Windows the shell does the work; under Mono creating
// ShellClass throws, as any COM object does.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, Guid("D8F015C0-C278-11CE-A49E-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellDispatch
    {
        Folder BrowseForFolder(int Hwnd, [MarshalAs(UnmanagedType.BStr)] string Title, int Options, [Optional] object RootFolder);
    }

    [ComImport, Guid("13709620-C279-11CE-A49E-444553540000"), ClassInterface(ClassInterfaceType.None)]
    public class ShellClass : IShellDispatch
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern Folder BrowseForFolder(int Hwnd, [MarshalAs(UnmanagedType.BStr)] string Title, int Options, [Optional] object RootFolder);
    }

    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
    }

    [ComImport, Guid("F0D2D8EF-3890-11D2-BF8B-00C04FB93661"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder2 : Folder
    {
        FolderItem Self { get; }
    }

    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
        string Path { get; }
    }
}

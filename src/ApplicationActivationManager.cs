using System.Runtime.InteropServices;

namespace VeldeRex {
public sealed partial class CodexDesktop {
 // CLSID_ApplicationActivationManager of the Windows SDK (shobjidl_core.h); Launch creates it.
 [ComImport,Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")] class ApplicationActivationManager{}
}
}

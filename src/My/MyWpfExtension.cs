using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace ImportLicence.My
{
  [GeneratedCode("MyTemplate", "10.0.0.0")]
  [StandardModule]
  [HideModuleName]
  internal static class MyWpfExtension
  {
    internal static ImportLicence.Application Application
    {
      [DebuggerHidden] get
      {
        return (ImportLicence.Application) System.Windows.Application.Current;
      }
    }
  }
}

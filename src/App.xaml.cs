/*
 * Exposes the running assembly's metadata through Info, building a new AssemblyInfo from the
 * executing assembly on every read.
 */
using Microsoft.VisualBasic.ApplicationServices;
using System.Diagnostics;

namespace ImportLicence
{
  public partial class Application : System.Windows.Application
  {
    internal AssemblyInfo Info
    {
      [DebuggerHidden] get
      {
        return new AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
      }
    }

    public Application()
    {
    }
  }
}

// Stand-in for the Windows Script Host's shell object (IWshRuntimeLibrary.IWshShell_Class), which
// has no counterpart off Windows. Only the member the project calls is here: CreateShortcut gives
// a shortcut whose Save writes its properties as text lines into the .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class IWshShell_Class
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string _pathLink;

            public Shortcut(string pathLink)
            {
                _pathLink = pathLink;
            }

            public string Arguments { get; set; }
            public string Description { get; set; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }

            // The interface's vtable gaps stand for members of the real shortcut that nothing calls.
            void IWshShortcut._VtblGap1_1() { }
            void IWshShortcut._VtblGap2_5() { }
            void IWshShortcut._VtblGap3_2() { }
            void IWshShortcut._VtblGap4_1() { }

            public void Save()
            {
                File.WriteAllLines(_pathLink, new string[] { TargetPath, Arguments, WorkingDirectory, Description });
            }
        }
    }
}

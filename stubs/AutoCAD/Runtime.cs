// Stand-in for the host's .NET API (Autodesk.AutoCAD.Runtime): a plain replacement that lets the
// plug-ins build and run outside the CAD host. It is not AutoCAD.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Created by the host when it loads a plug-in; Initialize runs at load.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 0x20000,
    }

    /// <summary>Names a method the host runs when the user types GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    /// <summary>The host shows progress on its status bar; this stand-in has none to show.</summary>
    public class ProgressMeter
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}

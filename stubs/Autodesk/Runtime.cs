// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): only what DeAEC calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }
}

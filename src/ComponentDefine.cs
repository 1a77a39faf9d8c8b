/*
 * Empty class whose only member is a constructor that does nothing.
 */
using System.IO.Packaging;
using System.Windows;
using System.Windows.Interop;


namespace ConverterFWTool
{
    public class ComponentDefine
    {
        public ComponentDefine()
        {
        }
    }
}

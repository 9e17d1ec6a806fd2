/*
 * Holds one library shortcut: a file or folder path with a display name, and an Id initialised to
 * a new GUID string. ToString shows the name, or "(unnamed)" when the name is blank.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using LittleHelper;
using System.Data.SQLite;
using ClosedXML.Excel;


namespace LittleHelper.Scripts
{
    public enum LibraryShortcutType { File, Folder }

    public class LibraryShortcut
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public LibraryShortcutType Type { get; set; }
        public override string ToString() => !string.IsNullOrWhiteSpace(Name) ? Name : "(unnamed)";
    }

}

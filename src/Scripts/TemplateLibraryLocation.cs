/*
 * Named template library folder whose Id starts as a new GUID string. ToString falls back to
 * "(unnamed)" when the name is blank.
 */
using System;

namespace LittleHelper.Scripts
{
    public class TemplateLibraryLocation
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string FolderPath { get; set; } = "";
        public override string ToString() => !string.IsNullOrWhiteSpace(Name) ? Name : "(unnamed)";
    }
}

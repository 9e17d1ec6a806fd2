/*
 * Tag record whose id is a new dash-free Guid; it starts active and displays as its name.
 */
using System;

namespace LittleHelper.Scripts
{
    public class CompanyTag
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public bool IsActive { get; set; } = true;

        public override string ToString() => Name;
    }
}

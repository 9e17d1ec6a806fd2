/*
 * String collection that raises change notifications, filled on construction with Hey then Bye.
 */
using System.Collections.ObjectModel;

namespace LittleHelper
{
    public class MenuList : ObservableCollection<string>
    {
        public MenuList() : base() {
            this.Add("Hey");
            this.Add("Bye");

        }
    }
}

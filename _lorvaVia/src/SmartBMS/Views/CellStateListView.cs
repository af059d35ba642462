/*
 * A ListView that differs from its base only by its black background.
 */
using Xamarin.Forms;

namespace SmartBMS.Views {
    public class CellStateListView : ListView {
        public CellStateListView() {
            BackgroundColor = Color.Black;
        }
    }
}

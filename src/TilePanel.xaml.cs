/*
 * Code-behind for a grid of ActionTile children: it shrinks tiles as the panel resizes and finds a
 * tile by its grid column and row.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrideVex
{
    /// <summary>
    /// Interaction logic for TilePanel.xaml
    /// </summary>
    public partial class TilePanel : UserControl
    {
        public TilePanel()
        {
            InitializeComponent();
            this.SizeChanged += new SizeChangedEventHandler(TilePanel_SizeChanged);
        }

        private void TilePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The panel is treated as 9 by 4.5 cells and only the tighter dimension is set.
            // Example: 720 by 450 gives 80 against 100, so each tile's width becomes 80.
            double cellWidth = this.ActualWidth / 9;
            double cellHeight = this.ActualHeight / 4.5;
            foreach (ActionTile tile in actionPanel.Children)
            {
                if (cellWidth < cellHeight)
                {
                    tile.Width = cellWidth;
                }
                else
                {
                    tile.Height = cellHeight;
                }
            }
        }

        public ActionTile GetTileAtCoordinates(int x, int y)
        {
            // Linear scan that returns the first tile at that cell, or null if there is none.
            foreach(ActionTile tile in actionPanel.Children)
            {
                int col = (int)tile.GetValue(Grid.ColumnProperty);
                int row = (int)tile.GetValue(Grid.RowProperty);
                if (col == x && row == y)
                {
                    return tile;
                }
            }
            return null;
        }
    }
}

using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BrideVex
{
    /// <summary>
    /// Interaction logic for ProfilePanel.xaml
    /// </summary>
    public class ProfilePanel : UserControl, System.Windows.Markup.IComponentConnector
    {
        public Profile myProfile;
        public int numTiles;
        public bool pendingChanges;

        internal TextBox tbTitle;
        internal Border panelBorder;
        private bool _contentLoaded;

        public ProfilePanel(Profile prof)
        {
            this.InitializeComponent();
            myProfile = prof;
            numTiles = prof.numTiles;
        }

        public void SetSize()
        {
            int cols = 0;
            int rows = 0;
            if (numTiles == 6)
            {
                cols = 3;
                rows = 2;
            }
            else if (numTiles == 15)
            {
                cols = 5;
                rows = 3;
            }
            else
            {
                cols = 8;
                rows = 4;
            }
            foreach (ActionTile at in ((TilePanel)panelBorder.Child).actionPanel.Children)
            {
                int col = (int)at.GetValue(Grid.ColumnProperty);
                int row = (int)at.GetValue(Grid.RowProperty);
                if ((col >= cols) || (row >= rows))
                {
                    at.Opacity = 0.25;
                }
                else
                {
                    at.Opacity = 1.0;
                }
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocater = new Uri("/BrideVex;component/guielements/profilepanel.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.tbTitle = (TextBox)target;
                    return;
                case 2:
                    this.panelBorder = (Border)target;
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }
    }
}

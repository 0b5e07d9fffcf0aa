using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrideVex
{
    using BrideVex.Models;
    /// <summary>
    /// Interaction logic for ActionTile.xaml
    /// </summary>
    public class ActionTile : UserControl, IEquatable<ActionTile>, System.Windows.Markup.IComponentConnector
    {
        public Action myAction;
        public Controller myController;

        public Guid guid;
        public int x, y;

        private bool sizeHandled = false;

        public ActionTile(Controller cont, int x, int y)
        {
            this.InitializeComponent();
            guid = Guid.NewGuid();
            myController = cont;
            this.SizeChanged += ActionTile_SizeChanged;
            this.x = x;
            this.y = y;
        }

        private void ActionTile_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                if (!sizeHandled)
                {
                    this.Height = e.NewSize.Width;
                    sizeHandled = true;
                }
                else
                {
                    sizeHandled = false;
                }
            }
            else
            {
                if (!sizeHandled)
                {
                    this.Width = e.NewSize.Height;
                    sizeHandled = true;
                }
                else
                {
                    sizeHandled = false;
                }
            }
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        public void SetAction(Action currAct)
        {
            if (currAct != null)
            {
                this.myAction = currAct;
                loadActionAssets(myAction);
            }
            else
            {
                myAction = null;
                ShowEmpty();
            }
        }

        public void ShowAction(Action currAct)
        {
            loadActionAssets(currAct);
            img.IsEnabled = false;
        }

        public void RevertShowAction()
        {
            loadActionAssets(myAction);
            img.IsEnabled = true;
        }

        public void ShowEmpty()
        {
            img.Children.Clear();
            lbl.Content = null;
            lbWarn.Visibility = Visibility.Hidden;
        }

        public void ClearAction()
        {
            myAction = null;
            img.Children.Clear();
            lbl.Content = null;
            lbWarn.Visibility = Visibility.Hidden;
        }

        private void loadActionAssets(Action currAct)
        {
            mainBorder.Background = Brushes.Transparent;

            if (currAct != null)
            {
                img.Children.Clear();
                this.ToolTip = currAct.UUID;

                string actImage = null;

                if ((currAct.imagePath != null) && (currAct.imagePath.Length > 0) && (File.Exists(currAct.imagePath)))
                {
                    actImage = currAct.imagePath;
                }
                else
                {
                    string rawImage = GetIconPath(currAct.UUID);
                    if ((rawImage != null) && (File.Exists(rawImage)))
                    {
                        actImage = rawImage;
                    }
                    else
                    {
                        mainBorder.Background = Brushes.Black;
                    }
                }
                if (actImage != null)
                {
                    if (actImage.ToLower().EndsWith(".svg"))
                    {
                        try
                        {
                            SharpVectors.Converters.FileSvgReader sr = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings { IncludeRuntime = true, TextAsGeometry = false });
                            DrawingGroup dg = sr.Read(actImage);
                            if (dg != null)
                            {
                                var imgLocTile = new System.Windows.Controls.Image { Source = new DrawingImage(dg), Opacity = 0.25 };
                                img.Children.Add(imgLocTile);
                                var w = new Binding("ActualWidth");
                                w.ElementName = "img";
                                var h = new Binding("ActualHeight");
                                h.ElementName = "img";
                                imgLocTile.SetBinding(WidthProperty, w);
                                imgLocTile.SetBinding(HeightProperty, h);
                            }
                        }
                        catch (Exception e)
                        {
                            Definitions.Instance.logIt("Exception <" + e.Message + "> when reading image file <" + actImage + ">");
                        }
                    }
                    else
                    {
                        try
                        {
                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.UriSource = new Uri(actImage);
                            bitmapImage.EndInit();
                            var imgLocTile = new System.Windows.Controls.Image { Source = bitmapImage };
                            img.Children.Add(imgLocTile);
                            var w = new Binding("ActualWidth");
                            w.ElementName = "img";
                            var h = new Binding("ActualHeight");
                            h.ElementName = "img";
                            imgLocTile.SetBinding(WidthProperty, w);
                            imgLocTile.SetBinding(HeightProperty, h);
                        }
                        catch (Exception e)
                        {
                            Definitions.Instance.logIt("Exception <" + e.Message + "> when reading image file <" + actImage + ">");
                        }
                    }
                }
                string ttl = "";
                lbl.VerticalAlignment = VerticalAlignment.Center;
                lbl.Foreground = Brushes.White;
                if (currAct.States != null)
                {
                    foreach (JObject jo in currAct.States)
                    {
                        foreach (JProperty jp in jo.Properties())
                        {
                            if (jp.Name.Equals("Title"))
                            {
                                ttl = jp.Value.ToString();
                            }
                            if (jp.Name.Equals("TitleAlignment"))
                            {
                                if (jp.Value.ToString().Equals("top"))
                                {
                                    lbl.VerticalAlignment = VerticalAlignment.Top;
                                }
                                else if (jp.Value.ToString().Equals("bottom"))
                                {
                                    lbl.VerticalAlignment = VerticalAlignment.Bottom;
                                }
                            }
                            if (jp.Name.Equals("TitleColor"))
                            {
                                string color = jp.Value.ToString();
                                if (color.Length > 0)
                                {
                                    try
                                    {
                                        lbl.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom(color));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        break;
                    }

                    if (currAct.Settings != null)
                    {
                        List<string> imgData = new List<string>();
                        GetAllImages(currAct.Settings, imgData);
                        foreach (string id in imgData)
                        {
                            try
                            {
                                byte[] data = System.Convert.FromBase64String(id);
                                BitmapImage bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                bitmapImage.StreamSource = new MemoryStream(data);
                                bitmapImage.EndInit();
                                var imgLocTile = new System.Windows.Controls.Image { Source = bitmapImage };
                                img.Children.Add(imgLocTile);
                                var w = new Binding("ActualWidth");
                                w.ElementName = "img";
                                var h = new Binding("ActualHeight");
                                h.ElementName = "img";
                                imgLocTile.SetBinding(WidthProperty, w);
                                imgLocTile.SetBinding(HeightProperty, h);
                            }
                            catch (Exception e)
                            {
                                lbError.Visibility = Visibility.Visible;
                                Definitions.Instance.logIt("Profile " + currAct.assetFolder + " " + currAct.Name + " at " + x.ToString() + ", " + y.ToString() + " image Error: " + e.Message + " <" + id + ">");
                            }
                        }
                    }
                    if ((ttl.Length == 0) && (img.Children.Count == 0))
                    {
                        ttl = currAct.Name;
                    }
                    lbl.Content = ttl;
                }
            }
            else
            {
                mainBorder.Background = Brushes.Transparent;
                img.Children.Clear();
                lbl.Content = "";
                lbWarn.Visibility = Visibility.Hidden;
            }
        }

        public string GetIconPath(string uuid)
        {
            foreach (Plugin p in MainWindow.allPlugins)
            {
                string data = p.GetIconForAction(uuid);
                if (data != null)
                {
                    return data;
                }
            }
            return null;
        }

        private void GetAllImages(JObject settings, List<string> retList)
        {
            foreach (JProperty jo in settings.Properties())
            {
                try
                {
                    if (jo.Value is JArray)
                    {
                        foreach (var v in jo.Value)
                        {
                            if (v is JObject)
                            {
                                GetAllImages((JObject)v, retList);
                            }
                        }
                    }
                    else
                    {

                        if (jo.Value.ToString().StartsWith("data:image/png;base64"))
                        {
                            retList.Add(jo.Value.ToString().Substring(22));
                        }
                    }
                }
                catch (Exception e)
                {
                    Definitions.Instance.logIt("Exception <" + e.Message + "> when parsing settings");
                }
            }
        }

        public bool Equals(ActionTile other)
        {
            return this.guid.Equals(other.guid) ;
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
            Uri resourceLocater = new Uri("/BrideVex;component/guielements/actiontile.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        internal Border mainBorder;
        internal Grid grCanvas;
        internal Canvas img;
        internal Label lbl;
        internal Label lbWarn;
        internal Label lbError;
        private bool _contentLoaded;

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.mainBorder = (Border)target;
                    return;
                case 2:
                    this.grCanvas = (Grid)target;
                    return;
                case 3:
                    this.img = (Canvas)target;
                    return;
                case 4:
                    this.lbl = (Label)target;
                    return;
                case 5:
                    this.lbWarn = (Label)target;
                    return;
                case 6:
                    this.lbError = (Label)target;
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }
    }
}

using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrideVex
{
    using BrideVex.Models;
    /// <summary>
    /// Interaction logic for ActionEditor.xaml
    /// </summary>
    public class ActionEditor : Window, System.Windows.Markup.IComponentConnector
    {
        public delegate void ReplaceImages(ImageReplace _args);
        public event ReplaceImages OnReplaceImages;

        private Action myAct;

        internal StackPanel pnlBasics;
        internal System.Windows.Controls.CheckBox cbSettingsLocked;
        internal StackPanel pnlSettings;
        internal TextBox tbOldText;
        internal TextBox tbNewText;
        internal System.Windows.Controls.Button bReplaceText;
        internal StackPanel pnlStates;
        internal System.Windows.Controls.Button bSave;
        private bool _contentLoaded;

        public ActionEditor(Action act)
        {
            this.InitializeComponent();
            this.myAct = act;
            Loaded += ActionEditor_Loaded;
        }

        private void ActionEditor_Loaded(object sender, RoutedEventArgs e)
        {
            AddToPanel(pnlBasics, "Name", myAct.Name ?? "", HorizontalAlignment.Left, null);
            AddToPanel(pnlBasics, "State", myAct.State.ToString(), HorizontalAlignment.Left, null);
            AddToPanel(pnlBasics, "UUID", myAct.UUID ?? "", HorizontalAlignment.Left, null);

            if (myAct.Settings != null)
            {
                foreach (JProperty jp in myAct.Settings.Properties())
                {
                    if (jp.Value is JArray)
                    {
                        int i = 1;
                        foreach (JToken jo in jp.Value)
                        {
                            AddToPanel(pnlSettings, jp.Name, "Array Item " + (i++), HorizontalAlignment.Left, null);
                            foreach (JProperty joo in jo.Children<JProperty>())
                            {
                                AddToPanel(pnlSettings, joo.Name, joo.Value != null ? joo.Value.ToString() : "", HorizontalAlignment.Center, joo);
                            }
                        }
                    }
                    else
                    {
                        AddToPanel(pnlSettings, jp.Name, jp.Value != null ? jp.Value.ToString() : "", HorizontalAlignment.Left, jp);
                    }
                }
            }
            if (myAct.States != null)
            {
                int i = 1;
                foreach (JObject jo in myAct.States)
                {
                    AddToPanel(pnlStates, "State " + (i++), "", HorizontalAlignment.Left, null);
                    foreach (JProperty jp in jo.Properties())
                    {
                        AddToPanel(pnlStates, jp.Name, jp.Value != null ? jp.Value.ToString() : "", HorizontalAlignment.Center, jp);
                    }
                }
            }
        }

        private void AddToPanel(StackPanel panel, string name, string value, HorizontalAlignment align, JProperty itprop)
        {
            PropertyTile prop = new PropertyTile(name, value, align, itprop);
            if (value.StartsWith("data:image/png;base64,"))
            {
                try
                {
                    byte[] data = System.Convert.FromBase64String(value.Substring(22));
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = new MemoryStream(data);
                    bitmapImage.EndInit();
                    System.Windows.Controls.Image img = new System.Windows.Controls.Image { Width = 100, Height = 100, Source = bitmapImage };
                    prop.ToolTip = img;
                    prop.OnReplaceImages += Pt_OnReplaceImages;
                }
                catch
                {
                }
            }
            if (value.StartsWith("state"))
            {
                string actImagePath = GetStatePath(myAct.UUID, value);
                if (actImagePath != null)
                {
                    try
                    {
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.UriSource = new Uri(actImagePath);
                        bitmapImage.EndInit();
                        System.Windows.Controls.Image img = new System.Windows.Controls.Image { Width = 100, Height = 100, Source = bitmapImage };
                        prop.ToolTip = img;
                        prop.SetValueString(actImagePath);
                    }
                    catch (Exception _e)
                    {
                        if (actImagePath.ToLower().EndsWith(".svg"))
                        {
                            try
                            {
                                SharpVectors.Converters.FileSvgReader sr = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings { IncludeRuntime = true, TextAsGeometry = false });
                                DrawingGroup dg = sr.Read(actImagePath);
                                if (dg != null)
                                {
                                    System.Windows.Controls.Image img = new System.Windows.Controls.Image { Width = 100, Height = 100, Source = new DrawingImage(dg) };
                                    prop.ToolTip = img;
                                    prop.SetValueString(actImagePath);
                                }
                            }
                            catch (Exception e)
                            {
                                Definitions.Instance.logIt("Exception <" + e.Message + "> when reading image file <" + actImagePath + ">");
                            }
                        }
                        else
                        {
                            Definitions.Instance.logIt("Exception <" + _e.Message + "> when reading image file <" + actImagePath + ">");
                        }
                    }

                }
            }

            panel.Children.Add(prop);
        }

        public string GetStatePath(string uuid, string state)
        {
            try
            {
                string statePath = Path.Combine(myAct.assetFolder, "Images");
                statePath = Path.Combine(statePath, state);
                if (File.Exists(statePath))
                {
                    return statePath;
                }
            }
            catch
            {
            }

            try
            {
                int stateNum = Int32.Parse(state.Substring(5, state.Length - 9));
                foreach (Plugin p in MainWindow.allPlugins)
                {
                    string stateImage = p.GetStateImageForAction(uuid, stateNum);
                    if (stateImage != null)
                    {
                        return stateImage;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private void cbSettingsLocked_Click(object sender, RoutedEventArgs e)
        {
            foreach (PropertyTile pt in pnlSettings.Children)
            {
                pt.tbValue.IsReadOnly = (bool)cbSettingsLocked.IsChecked;
                pt.cMenu.IsEnabled = !(bool)cbSettingsLocked.IsChecked;
                foreach (Control c in pt.cMenu.Items)
                {
                    c.IsEnabled = !(bool)cbSettingsLocked.IsChecked;
                }
                if (pt.tbValue.IsReadOnly)
                {
                    pt.tbValue.Background = Brushes.LightGray;
                }
                else
                {
                    pt.tbValue.Background = Brushes.White;
                }
            }
        }

        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            foreach (PropertyTile pt in pnlSettings.Children)
            {
                if (pt.isChanged)
                {
                    JValue old = pt.prop.Value as JValue;
                    try
                    {
                        // A number or boolean is converted back from its shown text, so it keeps
                        // its JSON type.
                        pt.prop.Value = old != null && (old.Type == JTokenType.Integer || old.Type == JTokenType.Float || old.Type == JTokenType.Boolean) ? new JValue(Convert.ChangeType(pt.tbValue.Text, old.Value.GetType())) : pt.tbValue.Text;
                    }
                    catch (Exception)
                    {
                        // Text that is no such value is stored as a string.
                        pt.prop.Value = pt.tbValue.Text;
                    }
                }
            }
            cbSettingsLocked.IsChecked = true;
            cbSettingsLocked_Click(null, null);
        }

        private void bReplaceText_Click(object sender, RoutedEventArgs e)
        {
            if ((tbOldText.Text != null) && (tbOldText.Text.Length > 0))
            {
                if (!(bool)cbSettingsLocked.IsChecked)
                {
                    foreach (PropertyTile pt in pnlSettings.Children)
                    {
                        if ((pt.GetValueString() != null) && (pt.GetValueString().Contains(tbOldText.Text)))
                        {
                            pt.SetValueString (pt.GetValueString().Replace(tbOldText.Text, tbNewText.Text));
                        }
                    }
                }
            }
        }

        private void Pt_OnReplaceImages(ImageReplace _args)
        {
            if (!(bool)cbSettingsLocked.IsChecked)
            {
                if (OnReplaceImages != null)
                {
                    OnReplaceImages(_args);
                }
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocater = new Uri("/BrideVex;component/actioneditor.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.pnlBasics = (StackPanel)target;
                    return;
                case 2:
                    this.cbSettingsLocked = (System.Windows.Controls.CheckBox)target;
                    this.cbSettingsLocked.Click += cbSettingsLocked_Click;
                    return;
                case 3:
                    this.pnlSettings = (StackPanel)target;
                    return;
                case 4:
                    this.tbOldText = (TextBox)target;
                    return;
                case 5:
                    this.tbNewText = (TextBox)target;
                    return;
                case 6:
                    this.bReplaceText = (System.Windows.Controls.Button)target;
                    this.bReplaceText.Click += bReplaceText_Click;
                    return;
                case 7:
                    this.pnlStates = (StackPanel)target;
                    return;
                case 8:
                    this.bSave = (System.Windows.Controls.Button)target;
                    this.bSave.Click += bSave_Click;
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }
    }
}

/*
 * Backs a WPF editor row for one JSON property: a name label, a value text box and a context menu.
 * The row keeps the JProperty it edits and sets isChanged once the text departs from that
 * property's value. Menu actions can load a PNG into the box as a data URI or save a data URI's
 * bytes to a file. They can also pick a profile uuid through ProfileSelector, or raise
 * OnReplaceImages so a listener can swap an image elsewhere. Loading, replacing and profile
 * picking do nothing when the box is read-only.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace BrideVex
{
    /// <summary>
    /// Interaction logic for PropertyTile.xaml
    /// </summary>
    public partial class PropertyTile : UserControl
    {
        public delegate void ReplaceImages(ImageReplace _args);
        public event ReplaceImages OnReplaceImages;
        /// <summary>
        /// The property the row edits; while it is null, isChanged is never set.
        /// </summary>
        public JProperty prop = null;
        public bool isChanged = false;

        public PropertyTile( string name, string value,  HorizontalAlignment align, JProperty prop)
        {
            InitializeComponent();
            this.lbName.Content = name;
            this.lbName.HorizontalContentAlignment = align;
            // The text is set before prop is assigned, so a TextChanged raised by this assignment
            // finds prop null and leaves isChanged false.
            this.tbValue.Text = value;
            //set the associated json property
            this.prop = prop;
        }

        public void SetValueString(string val)
        {
            this.tbValue.Text = val;
        }
        
        public void SetNewImage( string base64 )
        {
            // Invalid base64 throws FormatException here, and undecodable image bytes throw at
            // EndInit, both before the text box changes.
            byte[] imgData = Convert.FromBase64String( base64 );

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new System.IO.MemoryStream(imgData);
            image.EndInit();

            Image imgPreview = new Image { Width = 100, Height = 100, Source = image };
            // The prefix written is image/png for any input bytes; the tooltip shows a 100 by 100
            // preview.
            tbValue.Text = "data:image/png;base64," + base64;
            this.ToolTip = imgPreview;
        }

        public string GetValueString()
        {
            return this.tbValue.Text;
        }
        
        private void miLoadImage_Click(object sender, RoutedEventArgs e)
        {
            if (tbValue.IsReadOnly)
                return;

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.FileName = "*.png";
            fileDialog.DefaultExt = ".png";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            fileDialog.Filter = "PNG Image (.png)|*.png";
            bool? result = fileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    // Read or decode failures are shown in a message box and leave the text
                    // unchanged.
                    string base64 = Convert.ToBase64String(File.ReadAllBytes(fileDialog.FileName));
                    this.SetNewImage(base64);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK); }
            }
        }

        private void tbValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // isChanged only ever turns true; editing the text back to the original value does not
            // clear it.
            if (this.prop != null && !this.prop.Value.ToString().Equals(tbValue.Text))
            {
                this.isChanged = true;
            }
        }

        /// <summary>
        /// Closes the menu on a left click anywhere inside it.
        /// </summary>
        private void cMenu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as ContextMenu).IsOpen = false;
        }

        private void miRefProfile_Click(object sender, RoutedEventArgs e)
        {
            if (tbValue.IsReadOnly)
                return;
            ProfileSelector prosel = new ProfileSelector();
            prosel.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            prosel.OnItemSelected += Prosel_OnItemSelected;
            prosel.ShowDialog();
        }

        /// <summary>
        /// Writes the chosen profile's uuid into the box, which can set isChanged.
        /// </summary>
        private void Prosel_OnItemSelected(Profile _args)
        {
            tbValue.Text = _args.uuid;
        }

        private void miSaveImage_Click(object sender, RoutedEventArgs e)
        {
            //determine the filename based on the image data type
            int pos = tbValue.Text.IndexOf("base64,");
            // Example: "data:image/png;base64,AAAA" has "base64," at 15, so pos becomes 22 and
            // typeData is the whole prefix. "/" sits at 10 and ";" at 14, giving ext ".png", and
            // the bytes decode from index 22 on. Text without "base64,", or with it at position 0,
            // does nothing.
            if (pos > 0)
            {
                pos += 7;
                string typeData = tbValue.Text.Substring(0, pos);
                int start = typeData.IndexOf("/");
                int end = typeData.IndexOf(";");
                string ext = "." + typeData.Substring(start + 1, end - start - 1);
                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.FileName = "image" + ext;
                saveDlg.DefaultExt = ext;
                saveDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                saveDlg.Filter = "Image (" + ext + ")|*" + ext;
                bool? result = saveDlg.ShowDialog();
                if (result == true)
                {
                    try
                    {
                        // Only the part after the prefix is decoded and written.
                        File.WriteAllBytes(saveDlg.FileName, Convert.FromBase64String(tbValue.Text.Substring(pos)));
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK); }
                }
            }
        }

        private void miReplaceImage_Click(object sender, RoutedEventArgs e)
        {
            if (tbValue.IsReadOnly)
                return;

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.FileName = "*.png";
            fileDialog.DefaultExt = ".png";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            fileDialog.Filter = "PNG Image (.png)|*.png";
            bool? result = fileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    ImageReplace args = new ImageReplace();
                    // oldBase64 is the box's full text with its prefix, the same form newBase64 is
                    // given.
                    args.oldBase64 = tbValue.Text;
                    byte[] imageData = File.ReadAllBytes(fileDialog.FileName);
                    args.newBase64 = "data:image/png;base64," + Convert.ToBase64String(imageData);

                    FileInfo fI = new FileInfo(fileDialog.FileName);
                    args.newName = fI.Name;

                    // The box itself is not changed, and with no subscriber the chosen file has no
                    // effect.
                    if (OnReplaceImages != null)
                    {
                        OnReplaceImages(args);
                    }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK); }
            }
        }
    }
}

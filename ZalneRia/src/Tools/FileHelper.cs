using System;
using System.Windows.Forms;

namespace ZalneRia.Tools
{
    public static class FileHelper
    {
        //弹出选择目录窗口
        public static string SelectFilePath(string Title, string Filter = "(所有文件)|*.*")
        {
            OpenFileDialog Dialog = new OpenFileDialog();
            Dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Dialog.Title = Title;
            Dialog.Multiselect = false;
            Dialog.Filter = Filter;
            if (Dialog.ShowDialog() == DialogResult.OK)
                return Dialog.FileName;
            return "";
        }

        //弹出保存文件窗口
        public static string SetFilePath(string Title, string Filter = "(所有文件)|*.*", string FileName = "")
        {
            // The dialog does not write anything; the caller creates the file at the returned
            // path.
            SaveFileDialog Dialog = new SaveFileDialog();
            Dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            Dialog.Title = Title;
            Dialog.FileName = FileName;
            // Adds the extension of the selected filter when the typed name has none.
            Dialog.AddExtension = true;
            Dialog.Filter = Filter;
            if (Dialog.ShowDialog() == DialogResult.OK)
                return Dialog.FileName;
            return "";
        }

        //弹出文件夹
        public static string SetFolderPath(string Title = "")
        {
            FolderBrowserDialog Dialog = new FolderBrowserDialog();
            Dialog.Description = Title;
            // Starts on the desktop; the Title is shown as the description text.
            Dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            if (Dialog.ShowDialog() == DialogResult.OK)
                return Dialog.SelectedPath;
            return "";

        }
    }
}

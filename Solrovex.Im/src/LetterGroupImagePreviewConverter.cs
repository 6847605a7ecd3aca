using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.ImBackend;

namespace Solrovex.Im
{
    /// <summary>
    /// Gives the image previews of a letter, thumb sized, loaded from the program's storehouse with its root save folder
    /// and previews count. The values are the letter, the application model, the letter's row, whose bindings are
    /// refreshed once a background load has filled the cache, and the letter's ForceRebind, which only makes the
    /// previews load again. A letter with no image preview gives null.
    /// </summary>
    public class LetterGroupImagePreviewConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            LetterSpeckle letterSpeckle = values[0] as LetterSpeckle;
            ApplicationModel applicationModel = values[1] as ApplicationModel;
            FrameworkElement letterRow = values[2] as FrameworkElement;

            if ((letterSpeckle == null) || (applicationModel == null) || (applicationModel.StorehouseModel == null) || (letterRow == null))
            {
                return null;
            }

            return new LetterGroupImagePreviewLoader(applicationModel.StorehouseModel.StorehouseProvider, applicationModel.Configuration.ActionProcessor.RootSaveFolderName,
                applicationModel.Configuration.ShowPreviewsForAttachedImageFilesCount, false, letterSpeckle, letterRow, letterRow.Dispatcher).Load();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

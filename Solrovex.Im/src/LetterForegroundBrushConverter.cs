/*
 * Multi-binding converter that picks the foreground brush for a letter. Values 0 to 4 are the
 * storehouse model, the letter speckle, and the default, local and remote brushes. An 8-value
 * binding adds main and error flags and an error brush. The choice compares the current account's
 * local and remote UPN fingerprints with the letter's initiator and recipient.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Solrovex.ApplicationDocuments;
using Solrovex.ImBackend;
using Solrovex.Kernel;

namespace Solrovex.Im
{
    public class LetterForegroundBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only 5- or 8-value bindings are accepted; any other count yields null.
            if ((values == null) || ((values.Length != 5) && (values.Length != 8)))
            {
                return null;
            }

            // Each of the first five values must be set. The last three are optional, and an unset
            // or null value there counts as false or as no brush.
            for (int index = 0; index <= 4; index++)
            {
                if ((values[index] == null) || (values[index] == DependencyProperty.UnsetValue))
                {
                    return null;
                }
            }

            StorehouseModel storehouseModel = (StorehouseModel)values[0];
            LetterSpeckle letterSpeckle = (LetterSpeckle)values[1];
            Brush defaultBrush = (Brush)values[2];
            Brush localAccountBrush = (Brush)values[3];
            Brush remoteAccountBrush = (Brush)values[4];

            if ((storehouseModel == null) || (letterSpeckle == null))
            {
                return defaultBrush;
            }

            if (values.Length == 8)
            {
                bool isMainBrushEnabled = (values[5] != null) && (values[5] != DependencyProperty.UnsetValue) && (bool)values[5];
                bool isErrorBrushEnabled = (values[6] != null) && (values[6] != DependencyProperty.UnsetValue) && (bool)values[6];
                Brush errorBrush = ((values[7] == null) || (values[7] == DependencyProperty.UnsetValue)) ? null : (Brush)values[7];

                // The main flag wins over the error flag, and both are checked before any
                // fingerprint matching. The error brush may be null.
                if (isMainBrushEnabled)
                {
                    return defaultBrush;
                }

                if (isErrorBrushEnabled)
                {
                    return errorBrush;
                }
            }

            AccountModel accountModel = storehouseModel.AccountModel;

            if (accountModel == null)
            {
                return defaultBrush;
            }

            // Local initiator to remote recipient gets the local brush, and the reverse pairing
            // gets the remote brush. A letter that matches neither pairing, such as one from a
            // different account pair, falls through to the default brush.
            if (accountModel.LocalUpnFingerprint.Equals(letterSpeckle.InitiatorUpnFingerprint) && accountModel.RemoteUpnFingerprint.Equals(letterSpeckle.RecipientUpnFingerprint))
            {
                return localAccountBrush;
            }

            if (accountModel.LocalUpnFingerprint.Equals(letterSpeckle.RecipientUpnFingerprint) && accountModel.RemoteUpnFingerprint.Equals(letterSpeckle.InitiatorUpnFingerprint))
            {
                return remoteAccountBrush;
            }

            return defaultBrush;
        }

        /// <summary>
        /// One-way only: converting back always throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Decides whether the document in a container may be sent on for remote processing, and returns
 * false with a localized explanation at the first rule it breaks. The checks run in a fixed order,
 * so an image that breaks several rules gets the message of the earliest one. That order is: not
 * an image document, not saved to disk, not a .czi file, raw channel data, phase or .raw data,
 * spectral detector data, and finally compressed pixel data. On success the message stays empty.
 */
using System.Linq;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Imaging;

namespace Zenlelio.Micro.AlraNor
{
    internal static class ImportHelper
    {
        /// <summary>
        /// Each message is looked up through Localizer by a key, with the English text passed
        /// alongside it.
        /// </summary>
        internal static bool CanImportFile(DocumentContainer documentContainer, out string message)
        {
            var imgDoc = documentContainer.Document as ImageDocument;
            message = string.Empty;

            if (imgDoc == null)
            {
                string sMessage = "No valid image is selected or the selected image is corrupt.";
                message = Localizer.Instance.GetString("Vision4DRemoting_CorruptImageMessage", sMessage);
                return false;
            }

            // An image document without a FileInfo has no file on disk; CanSave decides between
            // asking the user to save it and reporting it as unusable.
            if (imgDoc.FileInfo == null)
            {
                if (imgDoc.CanSave)
                {
                    string sMessage = "This image has not been stored to the disk yet. Please save the image as a czi before sending it to arivis Vision4D.";
                    message = Localizer.Instance.GetString("Vision4DRemoting_ImageNotPersistedMessage", sMessage);
                }
                else
                {
                    string sMessage = "No valid image is selected or the selected image is corrupt.";
                    message = Localizer.Instance.GetString("Vision4DRemoting_CorruptImageMessage", sMessage);
                }

                return false;
            }

            // All three flags stay false when no channel metadata is available, so those checks
            // then pass.
            bool hasPhase = false;
            bool hasInstantSIM = false;
            bool hasSIMSettings = false;

            // Each flag is true as soon as one channel has the property; for example, one phase
            // channel among four is enough to reject the image.
            var dims = imgDoc.GetDimensionChannelMetadatas();
            if (dims != null)
            {
                hasPhase = dims.Any(ch => ch.HasPhase);
                hasInstantSIM = dims.Any(ch => ch.IsRawAiryscanChannel);
                hasSIMSettings = dims.Any(ch => ch.HasSIMSettings);
            }

            // True whenever any metadata exists for the spectral detector acquisition mode.
            var hasLambdaSpectralData = imgDoc.GetDimensionChannelMetadata(Metadata.DimensionChannelMetadata.AcquisitionModes.SpectralDetector) != null;

            // Extensions are compared in lower case, so IMG.CZI counts as a .czi file.
            var isRaw = imgDoc.FileInfo.Extension.ToLower() == ".raw";

            var isNoCzi = imgDoc.FileInfo.Extension.ToLower() != ".czi";

            // Only the first sub-block is checked; an image with no sub-blocks has none to check.
            var hasCompressedData = imgDoc.Metadata.Information.Image.OriginalCompressionMethod == "JpgXr"
                                        || imgDoc.Metadata.Information.Image.OriginalCompressionMethod == "Jpg"
                                        || imgDoc.SubBlocks.FirstOrDefault()?.OriginalCompressionMethod == "JpgXr"
                                        || imgDoc.SubBlocks.FirstOrDefault()?.OriginalCompressionMethod == "Jpg";

            if (isNoCzi)
            {
                string sMessage = "The selected image is not a .czi file and may contain data that is not supported. Please process the image with ZEN processing and then send the result.";
                message = Localizer.Instance.GetString("Vision4DRemoting_ImageNotCZIMessage", sMessage);
                return false;
            }

            if (hasInstantSIM)
            {
                string sMessage = "This image contains raw data and can't be transfered. Please process the Airyscan image with ZEN processing and then send the result.";
                message = Localizer.Instance.GetString("Vision4DRemoting_ImageContainsAiryscanRawDataMessage", sMessage);
                return false;
            }


            // A phase or .raw image that also has SIM settings on any channel gets the second,
            // more specific message in place of the first; both cases return false.
            if (hasPhase || isRaw)
            {
                string sMessage = "This image contains raw data and can't be transfered. Please process the image with ZEN processing and then send the result.";
                message = Localizer.Instance.GetString("Vision4DRemoting_ImageContainsRawDataMessage", sMessage);

                if (hasSIMSettings)
                {
                    sMessage = "This image contains raw data and can't be transfered. Please process the Apotome image with ZEN processing and then send the result.";
                    message = Localizer.Instance.GetString("Vision4DRemoting_ImageContainsApotomeRawDataMessage", sMessage);
                }
                return false;
            }


            if (hasLambdaSpectralData)
            {
                string sMessage = "This image contains raw spectral data and can't be transfered. Please process the LSM Lambda stack with ZEN processing and then send the result.";
                message = Localizer.Instance.GetString("Vision4DRemoting_ImageContainsLambdaRawDataMessage", sMessage);
                return false;
            }

            if (hasCompressedData)
            {
                string sMessage = "This image contains compressed data and can't be transfered. Please process with ZEN processing (uncompressed) and then send the result.";
                message = Localizer.Instance.GetString("Vision4DRemoting_ImageIsCompressedMessage", sMessage);
                return false;
            }

            return true;
        }


    }
}

namespace Solrovex.Controls
{

using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

/// <summary>Image with description and data stream</summary>
public class PeerImage : NotifyPropertyChanged, IPeerImage, IDocument, IPortableType
{
	#region Instance variables
	/// <summary>
	/// This field is not serialized and is rebuilt lazily from 'ImageData'.
	/// </summary>
	BitmapFrame _SystemImage; // System image loaded from binary ImageData (internal but no peer-replicated)
	string _Description; // User description of the image (peer-replicated)
	byte[] _ImageData; // Image in binary data form (peer-replicated)
	#endregion Instance variables



	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="PeerImage"/>'
	/// subclasses
	/// </remarks>
	protected PeerImage()
	{
	}

	/// <summary>constructs</summary>
	///<param name="description">See '<see cref="Description"/>'</param>
	///<param name="imageData">See '<see cref="ImageData"/>'</param>
	public PeerImage(string description, byte[] imageData)
	{
		Description = description;
		ImageData = imageData;
	}
	#endregion Construction and destruction



	#region IPeerImage: public properties

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Width of the image, 0 if it does not match the format</remarks>
	public int Width
	{
		get
		{
			// The width is 0 both when there is no data and when the bytes do not decode.
			if (SystemImage == null)
			{
				return 0;
			}
			return SystemImage.PixelWidth;
		}
	}

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Height of the image, 0 if it does not match the format</remarks>
	public int Height
	{
		get
		{
			if (SystemImage == null)
			{
				return 0;
			}
			return SystemImage.PixelHeight;
		}
	}

	/// <summary>(unmodifiable)</summary>
	///<remarks>Time at which image was captured formatted as 'yyyy'-'MM'-'dd HH':'mm':'ss' or 'Unknown'</remarks>
	public string DateTaken
	{
		get
		{
			if (SystemImage == null
				|| !(SystemImage.Metadata is BitmapMetadata))
			{
				return "Unknown";
			}
			BitmapMetadata metadata = SystemImage.Metadata as BitmapMetadata;
			string dateValue = metadata.DateTaken;
			if (TextUtils.NoContent(metadata.DateTaken))
			{
				return "Unknown";
			}
			DateTime value;
			// Text that cannot be parsed is returned as stored rather than as "Unknown".
			if (DateTime.TryParse(dateValue, out value))
			{
				return (value.Kind == DateTimeKind.Unspecified ? value : value.ToLocalTime()).ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
			}
			else
			{
				return dateValue;
			}
		}
	}

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Image presented to user, loaded from binary data, may be null</remarks>
	public BitmapFrame SystemImage
	{
		get
		{
			if (_SystemImage != null)
			{
				return _SystemImage;
			}
			if (ImageData != null)
			{
				using (MemoryStream stream = new MemoryStream(ImageData)) // null
				{
					// Decoding is limited to 20,000 by 20,000 pixels, the same bounds the setter
					// enforces. A failed decode is not cached, so every read decodes again.
					_SystemImage = GraphicUtils.LoadImage(stream, 20000, 20000);
					if (_SystemImage != null)
					{
						OnPropertyChanged("Width");
						OnPropertyChanged("Height");
						OnPropertyChanged("DateTaken");
						OnPropertyChanged("SystemImage");
					}
				}
			}
			return _SystemImage;
		}
		protected set
		{
			if (value != null)
			{
				// 20,000×20,000 the biggest TIFF (which captures more panoramas than wide images),
				//  researched in January '2016 to be "DPReview's 100-megapixel panorama image"
				ValidationUtils.Integer((int)value.Width, 1, 20000, "SystemImage.Width", null, null);
				ValidationUtils.Integer((int)value.Height, 1, 20000, "SystemImage.Height", null, null);
			}

			_SystemImage = value;
			OnPropertyChanged("Width");
			OnPropertyChanged("Height");
			OnPropertyChanged("DateTaken");
			OnPropertyChanged("SystemImage");
		}
	}
	#endregion IPeerImage: public properties



	#region CloudImage: public properties

	/// <summary>
	/// The description is optional when deserializing, so data stored without it still loads.
	/// </summary>
	[Serialize(MustBeDeserialized = false)] // To support backward compatibility
	public string Description
	{
		get
		{
			return _Description;
		}
		protected set
		{
			// Null is accepted as a description.
			ValidationUtils.Text(value, -2, -1,
				TextValidations.ExplicitNullAllowed,
				"Description", null, null, true);
			_Description = value;
			OnPropertyChanged("Description");
		}
	}

	[Serialize]
	public byte[] ImageData
	{
		get
		{
			return _ImageData;
		}
		protected set
		{
			// The length must be between 1 and 10,000,000 bytes.
			ValidationUtils.Array(value, 1, 10000000,
				"ImageData", null, null);
			_ImageData = value;
			// Dropping the decoded frame makes the next 'SystemImage' read decode the new bytes.
			// No change notification is raised here.
			_SystemImage = null;
		}
	}
	#endregion CloudImage: public properties
}
}

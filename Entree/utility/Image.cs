/*
 * Makes watermarked copies and thumbnails of JPEG and GIF files with System.Drawing. GenImages
 * clears the source file's read-only flag and then dispatches on the extension to AddWatermark and
 * GenThumbnail. Each of these draws into a new bitmap and passes it to SaveImg, which chooses the
 * encoder from the destination extension. With an empty watermark path, no watermarked copy is
 * written. JPEG thumbnails then come from the source, or from the watermarked copy when a
 * watermark is set; GIF thumbnails always come from the source. Other extensions produce nothing.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;

/*
CAUTION:

RESIZING IMAGE: it is cpu consuming exercise.  Always provide some way to avoid frequent resizing.  
Better to use seprate code the check image file time and direct addressing thumb.img 

*/

namespace com.entree.utility
{
	/// <summary>
	/// Generate thumbnail and watermark
	/// </summary>
	public class MImage
	{
		private string waterMarkPath;
		/// <summary>
		/// Passed as the JPEG encoder's Quality parameter; 90 unless given to the constructor.
		/// </summary>
		private long jpegQuality;
		/// <summary>
		/// Longest side, in pixels, allowed for a thumbnail.
		/// </summary>
		private const int thumbnailMax = 100;
		
		public MImage()
		{
			waterMarkPath = "";
			jpegQuality = 90;
		}

		public MImage(string waterMarkFile)
		{
			waterMarkPath = waterMarkFile;
			jpegQuality = 90;
		}
		
		public MImage(string waterMarkFile, long quality)
		{
			waterMarkPath = waterMarkFile;
			jpegQuality = quality;
		}
		
		public void GenImages(string srcImgName, string destImgName, string destThumbName)
		{
			string myExt = Path.GetExtension(srcImgName);
			if (File.Exists(srcImgName))
			{
				// XOR clears the read-only bit here because the check has just shown that it is
				// set.
				if ((File.GetAttributes(srcImgName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					File.SetAttributes(srcImgName, File.GetAttributes(srcImgName) ^ FileAttributes.ReadOnly);
			}
			else return;
			
			switch (myExt.ToUpper())
			{
				case ".JPE" : case ".JPG": case ".JPEG" :
					AddWatermark(srcImgName, destImgName);
					// When a watermark is set, the thumbnail is made from the watermarked copy, so
					// it carries the mark as well.
					GenThumbnail(waterMarkPath == "" ? srcImgName : destImgName, destThumbName);
					break;
				case ".GIF" : 
					AddWatermark(srcImgName, destImgName);
					GenThumbnail(srcImgName, destThumbName);
					break;
				default: 
					break;
			}
		}
		
		private void AddWatermark(string srcImgName, string destImgName)
		{	
			if(waterMarkPath == "") return;

			int height;
			
			using (System.Drawing.Image imgPhoto = System.Drawing.Image.FromFile(srcImgName))
			using (System.Drawing.Image imgWatermark = System.Drawing.Image.FromFile(waterMarkPath))
			using (System.Drawing.Bitmap trgImg = new System.Drawing.Bitmap(imgPhoto))
			using (System.Drawing.Bitmap wtrImg = new System.Drawing.Bitmap(imgWatermark))
			using (System.Drawing.Bitmap myImage = new System.Drawing.Bitmap(imgPhoto.Width, imgPhoto.Height, trgImg.PixelFormat))
			{
			using (System.Drawing.Graphics grphPhoto = System.Drawing.Graphics.FromImage(myImage))
			{
			grphPhoto.CompositingMode = CompositingMode.SourceOver;
			
			RectangleF rectDestination = new RectangleF(0,0,imgPhoto.Width, imgPhoto.Height);
			RectangleF rectSource = new RectangleF(0,0,imgPhoto.Width, imgPhoto.Height);
			

			grphPhoto.DrawImage(imgPhoto,
				rectDestination,
				rectSource,
				GraphicsUnit.Pixel);
			
			//可徑以先算出備註物件的高與寬的比，再用來設定備註物件的大小。
			rectSource = new RectangleF(0, 0, imgWatermark.Width, imgWatermark.Height);
			
			// stretch the watermark to the photo width and center it vertically
			int w=imgPhoto.Width;
			// The watermark is scaled to the photo width, keeping its aspect ratio, and centred
			// vertically. For a 200x50 mark on an 800x600 photo the height is 200 and the top is
			// 300-100=200.
			height = (int)(imgWatermark.Height*(imgPhoto.Width/(double)imgWatermark.Width));
			int h = imgPhoto.Height/2 - height/2;
			rectDestination = new RectangleF(0, h, w, height);
			
			grphPhoto.DrawImage(imgWatermark,
				rectDestination,
				rectSource,
				GraphicsUnit.Pixel);
			}
			
			imgPhoto.Dispose();
			SaveImg(myImage, destImgName);
			}
		}
		
		// from high resolution to a thumbnail no larger than 100x100, keeping the source ratio.
		private void GenThumbnail(string srcImgName, String destImgName)
		{
			using (System.Drawing.Image imgPhoto = System.Drawing.Image.FromFile(srcImgName))
			{
			int width = imgPhoto.Width;
			int height = imgPhoto.Height;
			// The longer side is scaled down to 100 and the other side keeps the ratio: 400x300
			// gives 100x75. Images already within 100 keep their size, and a square image falls to
			// the width branch.
			if (imgPhoto.Height > imgPhoto.Width) 
			{
				if (imgPhoto.Height > thumbnailMax)
				{
					height = thumbnailMax;
					width = (int)(imgPhoto.Width/((double)imgPhoto.Height/thumbnailMax));
				}
			}
			else
			{
				if (imgPhoto.Width > thumbnailMax)
				{
					width = thumbnailMax;
					height = (int)(imgPhoto.Height/((double)imgPhoto.Width/thumbnailMax));
				}
			}
				
			RectangleF rectDestination = new RectangleF(0,0, width, height);
			RectangleF rectSource = new RectangleF(0,0,imgPhoto.Width, imgPhoto.Height);

			using (Bitmap trgImg = new System.Drawing.Bitmap(imgPhoto))
			using (Bitmap myImage = new System.Drawing.Bitmap(width, height, trgImg.PixelFormat))
			{
			using (Graphics grphThumb = System.Drawing.Graphics.FromImage(myImage))
			{
			grphThumb.InterpolationMode = InterpolationMode.HighQualityBicubic;
			grphThumb.DrawImage(imgPhoto,
				rectDestination,
				rectSource,
				GraphicsUnit.Pixel);
			}
				
			SaveImg(myImage, destImgName);
			imgPhoto.Dispose();
			}
			}
		}

		private void SaveImg(Bitmap bmp, string imageName)
		{
			
			string myExt = Path.GetExtension(imageName);
			// An extension other than JPEG or GIF writes nothing and leaves the bitmap to the
			// caller's using block.
			switch (myExt.ToUpper())
			{
				case ".JPE" : case ".JPG": case ".JPEG" :
					ImageCodecInfo jpeg = GetEncoderInfo("image/jpeg");
					System.Drawing.Imaging.Encoder qualityEncoder = System.Drawing.Imaging.Encoder.Quality;
					EncoderParameters ep = new EncoderParameters(1);
					EncoderParameter p = new EncoderParameter(qualityEncoder, jpegQuality);
					ep.Param[0]=p;
					
					bmp.Save(imageName,jpeg,ep);
					bmp.Dispose();
					break;
				case ".GIF" : 
					bmp.Save(imageName,ImageFormat.Gif);
					bmp.Dispose();
					break;
				default: 
					break;
			}
			
		}
		
		// return the codec for a mime type
		private static ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for(j = 0; j < encoders.Length; ++j)
				if(encoders[j].MimeType == mimeType)
					return encoders[j];
			return null;
		}

	} // end of class

}

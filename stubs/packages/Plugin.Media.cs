// Stand-in for the Plugin.Media package (phone camera and photo gallery).
// Holds only the members the app calls: the "camera" draws a plain JPEG, the "gallery" is the
// file named by env NORVORO_GALLERY.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full }

    public class StoreCameraMediaOptions
    {
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile
    {
        public string Path { get; private set; }

        public MediaFile(string path)
        {
            Path = path;
        }
    }
}

namespace Plugin.Media
{
    public class Media
    {
        /// <summary>
        /// All three are fixed true in this stub; the real plugin reports what the device's camera
        /// and gallery support.
        /// </summary>
        public bool IsCameraAvailable { get { return true; } }
        public bool IsTakePhotoSupported { get { return true; } }
        public bool IsPickPhotoSupported { get { return true; } }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        static string PicturesFolder()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Pictures");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            int w = 160, h = 120;
            // The real plugin scales the camera photo for each size (Small to a quarter). This
            // stub draws fixed 160x120, 320x240 or 640x480 images without opening a camera.
            if (options.PhotoSize == PhotoSize.Medium) { w = 320; h = 240; }
            else if (options.PhotoSize == PhotoSize.Large || options.PhotoSize == PhotoSize.Full) { w = 640; h = 480; }
            string name = String.IsNullOrEmpty(options.Name) ? DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            string path = Path.Combine(PicturesFolder(), name);
            using (var surface = SKSurface.Create(new SKImageInfo(w, h)))
            {
                surface.Canvas.Clear(SKColors.SkyBlue);
                using (var paint = new SKPaint { Color = SKColors.ForestGreen })
                    surface.Canvas.DrawRect(0, h * 2 / 3, w, h / 3, paint);
                using (var img = surface.Snapshot())
                using (var data = img.Encode(SKEncodedImageFormat.Jpeg, 80))
                using (var fs = File.Create(path))
                    data.SaveTo(fs);
            }
            return Task.FromResult(new MediaFile(path));
        }

        public Task<MediaFile> PickPhotoAsync()
        {
            string src = Environment.GetEnvironmentVariable("NORVORO_GALLERY");
            if (String.IsNullOrEmpty(src) || !File.Exists(src))
                return Task.FromResult<MediaFile>(null);
            string path = Path.Combine(PicturesFolder(), Path.GetFileName(src));
            File.Copy(src, path, true);
            return Task.FromResult(new MediaFile(path));
        }
    }

    public static class CrossMedia
    {
        public static Media Current { get; } = new Media();
    }
}

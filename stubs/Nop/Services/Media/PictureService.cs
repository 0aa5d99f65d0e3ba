// Stand-in for nopCommerce's picture service: pictures with their bytes in the database, served as files under
// the web root's images/thumbs (written on first URL request, as nopCommerce writes thumbs; no resizing here).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Seo;

namespace Nop.Services.Media;

public partial interface IPictureService
{
    Task<Picture> GetPictureByIdAsync(int pictureId);
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true,
        string storeLocation = null, PictureType defaultPictureType = PictureType.Entity);
    Task<string> GetPictureSeNameAsync(string name);
    Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);
    Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);
}

public partial class PictureService : IPictureService
{
    protected const string ThumbsPath = "images/thumbs";

    protected readonly IRepository<Picture> _pictureRepository;
    protected readonly IRepository<PictureBinary> _pictureBinaryRepository;
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly IWebHostEnvironment _webHostEnvironment;

    public PictureService(IRepository<Picture> pictureRepository,
        IRepository<PictureBinary> pictureBinaryRepository,
        IUrlRecordService urlRecordService,
        IWebHostEnvironment webHostEnvironment)
    {
        _pictureRepository = pictureRepository;
        _pictureBinaryRepository = pictureBinaryRepository;
        _urlRecordService = urlRecordService;
        _webHostEnvironment = webHostEnvironment;
    }

    #region Utilities

    /// <summary>The image type the bytes start with, or null</summary>
    protected static string DetectMimeType(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => MimeTypes.ImagePng,
        [0xFF, 0xD8, 0xFF, ..] => MimeTypes.ImageJpeg,
        [0x47, 0x49, 0x46, ..] => MimeTypes.ImageGif,
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => MimeTypes.ImageWebp,
        [0x42, 0x4D, ..] => MimeTypes.ImageBmp,
        _ => null
    };

    /// <summary>Checks the bytes are an image and gives their real type</summary>
    protected static string ValidateBinary(byte[] pictureBinary, string mimeType, bool validateBinary)
    {
        if (!validateBinary)
            return mimeType;

        return DetectMimeType(pictureBinary) ?? throw new ArgumentException("The picture binary is not a supported image", nameof(pictureBinary));
    }

    protected virtual string GetThumbsDirectory()
    {
        var directory = Path.Combine(_webHostEnvironment.WebRootPath ?? Path.Combine(_webHostEnvironment.ContentRootPath, "wwwroot"),
            ThumbsPath);
        System.IO.Directory.CreateDirectory(directory);

        return directory;
    }

    protected virtual async Task SaveBinaryAsync(Picture picture, byte[] pictureBinary)
    {
        await _pictureBinaryRepository.DeleteAsync(pb => pb.PictureId == picture.Id);
        await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = picture.Id, BinaryData = pictureBinary });

        foreach (var file in System.IO.Directory.GetFiles(GetThumbsDirectory(), $"{picture.Id:0000000}*"))
            File.Delete(file);
    }

    #endregion

    #region Methods

    public virtual Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true,
        string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
    {
        // A missing store location becomes the site-relative "/" here, while nopCommerce uses the
        // current store's full location from its web helper.
        storeLocation ??= "/";
        var picture = await GetPictureByIdAsync(pictureId);
        var binary = picture == null ? null : await _pictureBinaryRepository.Table.FirstOrDefaultAsync(pb => pb.PictureId == pictureId);
        if (binary?.BinaryData is not { Length: > 0 })
            return showDefaultPicture ? $"{storeLocation}images/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').Last().Split('+')[0] ?? "jpeg";
        // targetSize is ignored and never appears in the file name here, while nopCommerce resizes
        // and adds the size after the id and SEO name.
        var fileName = string.IsNullOrEmpty(picture.SeoFilename)
            ? $"{picture.Id:0000000}.{extension}"
            : $"{picture.Id:0000000}_{picture.SeoFilename}.{extension}";
        var filePath = Path.Combine(GetThumbsDirectory(), fileName);
        if (!File.Exists(filePath))
            await File.WriteAllBytesAsync(filePath, binary.BinaryData);

        return $"{storeLocation}{ThumbsPath}/{fileName}";
    }

    public virtual Task<string> GetPictureSeNameAsync(string name) => _urlRecordService.GetSeNameAsync(name, true, false);

    public virtual async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        var picture = new Picture
        {
            MimeType = ValidateBinary(pictureBinary, mimeType, validateBinary),
            SeoFilename = seoFilename,
            AltAttribute = altAttribute,
            TitleAttribute = titleAttribute,
            IsNew = isNew
        };
        await _pictureRepository.InsertAsync(picture);
        await SaveBinaryAsync(picture, pictureBinary);

        return picture;
    }

    public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture == null)
            return null;

        picture.MimeType = ValidateBinary(pictureBinary, mimeType, validateBinary);
        picture.SeoFilename = seoFilename;
        picture.AltAttribute = altAttribute;
        picture.TitleAttribute = titleAttribute;
        picture.IsNew = isNew;
        await _pictureRepository.UpdateAsync(picture);
        await SaveBinaryAsync(picture, pictureBinary);

        return picture;
    }

    #endregion
}

/*
 * Keeps each annotation picture by asset id. Add reads the whole file during EndInit, so a bad
 * file throws there, and freezes the image so it can be shared; an id already present keeps its
 * first image.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Pictures of the image annotations, loaded once and frozen, by AssetFile.Id.
/// </summary>
public static class AssetImages
{
    private static readonly Dictionary<string, ImageSource> Images = new();

    public static ImageSource? Get(string id) => Images.TryGetValue(id, out var image) ? image : null;

    public static void Add(AssetFile asset)
    {
        if (Images.ContainsKey(asset.Id)) return;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(asset.Path);
        image.EndInit();
        image.Freeze();
        Images[asset.Id] = image;
    }
}

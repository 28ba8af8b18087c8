using System;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// 画像情報
  /// </summary>
  public sealed class ImageInfo
  {
    /// <summary>
    /// JsonProperty makes Newtonsoft.Json read and write this internal Id, which it would skip by
    /// default.
    /// </summary>
    [JsonProperty]
    internal int Id { get; set; }

    /// <summary>
    /// 配置左上X位置を取得または設定する
    /// </summary>
    public double Left { get; set; }

    /// <summary>
    /// 配置左上Y位置を取得または設定する
    /// </summary>
    public double Top { get; set; }

    /// <summary>
    /// 画素当りの距離を取得または設定する
    /// </summary>
    public double PixelMeter { get; set; }

    /// <summary>
    /// 透過率を取得または設定する
    /// </summary>
    public double Opacity { get; set; }

    /// <summary>
    /// 背景データを取得または設定する
    /// </summary>
    public byte[] Data { get { return data; } set { data = value; DataUpdated?.Invoke(); } }

    /// <summary>
    /// 背景データが更新された時の通知を行います
    /// </summary>
    public event Action DataUpdated;
    /// <summary>
    /// Set this only through Data, so every assignment raises DataUpdated. Changing the array's
    /// bytes in place raises nothing.
    /// </summary>
    byte[] data;
  }
}

using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// 注記を表すクラス
  /// </summary>
  public sealed class Annotation : PlacementBase
  {
    /// <summary>
    /// X位置を取得または設定する
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y位置を取得または設定する
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// アイコンを取得または設定する
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// サイズを取得または設定する
    /// </summary>
    public string Size { get; set; }

    /// <summary>
    /// 背景色を取得または設定する
    /// </summary>
    public string Bgcolor { get; set; }

    /// <summary>
    /// URLを取得または設定する
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// テキストを取得または設定する
    /// </summary>
    public string Text { get; set; }
  }
}

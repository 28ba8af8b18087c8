using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// 領域を表すクラス
  /// </summary>
  public sealed class Space : PlacementBase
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
    /// 横幅を取得または設定する
    /// </summary>
    public double H { get; set; }

    /// <summary>
    /// 縦幅を取得または設定する
    /// </summary>
    public double V { get; set; }
  }
}

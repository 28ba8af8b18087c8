using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// 幾何学情報を表すクラス
  /// </summary>
  public sealed class Geometry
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
    /// Z位置を取得または設定する
    /// </summary>
    public double Z { get; set; }

    /// <summary>
    /// A アングル(°)を取得または設定する
    /// </summary>
    public double A { get; set; }

    /// <summary>
    /// B アングル(°)を取得または設定する
    /// </summary>
    public double B { get; set; }

    /// <summary>
    /// C アングル(°)を取得または設定する
    /// </summary>
    public double C { get; set; }

    /// <summary>
    /// 緯度を取得または設定する
    /// </summary>
    public double? Latitude { get; set; }

    /// <summary>
    /// 経度を取得または設定する
    /// </summary>
    public double? Longitude { get; set; }

    /// <summary>
    /// シリアライズ用の親の値
    /// </summary>
    [JsonProperty("Parent")]
    internal int? ParentValue { get; set; }

    /// <summary>
    /// Written to JSON only through ParentValue. Nothing in this class keeps Parent and ParentValue
    /// in step.
    /// </summary>
    [JsonIgnore]
    [EditRule(ReferOnly = true, DisableNew = true)]
    public Layout Parent { get; set; }

    /// <summary>
    /// グループ値を取得または設定する
    /// </summary>
    public string Group { get; set; }
  }
}

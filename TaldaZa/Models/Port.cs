/*
 * Models a port that belongs to a Station and can point to other ports or nodes through Pn, Source
 * and Destination. Each of these holds a live object that is not serialized, paired with a string
 * property that writes the target's Gid. After loading, that string keeps the raw text until an
 * object is assigned.
 */
using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace TaldaZa.Models
{
  /// <summary>
  /// 取付口を表すクラス
  /// </summary>
  public sealed class Port : PlacementBase
  {
    /// <summary>
    /// 親Gid属性を取得する
    /// </summary>
    internal string Gid => this.GetId(Parent?.Ports.IndexOf(this));

    /// <summary>
    /// 親材料処理を取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true, ReferOnly = true, DisableNew = true)]
    public Station Parent { get; internal set; }

    /// <summary>
    /// X位置を取得または設定する
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y位置を取得または設定する
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Pnプロパティ設定時の値を1行テキストで取り出します。
    /// </summary>
    [JsonProperty("Pn")]
    internal string PnValue
    {
      get
      {
        // Dispatches on the runtime type so that both Port and Node targets give their own Gid;
        // otherwise the raw text read at load time is returned.
        if (pn is Port p) return p.Gid;
        if (pn is Node n) return n.Gid;
        return pnValue;
      }
      set { pnValue = value; }
    }

    /// <summary>
    /// The edit rule limits choices to Port or Node, and the setter enforces the same limit.
    /// </summary>
    [JsonIgnore]
    [EditRule(ReferOnly = true, DisableNew = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
    public object Pn
    {
      get { return pn; }
      set
      {
        // Values that are not a Port or a Node are silently ignored, leaving the previous
        // reference unchanged.
        if (value is null || value is Port || value is Node)
          pn = value;
      }
    }

    /// <summary>
    /// NxとNy属性を取得する
    /// </summary>
    public double? Nx { get; set; }
    /// <summary>
    /// Documented together with Nx by the summary above.
    /// </summary>
    public double? Ny { get; set; }

    /// <summary>
    /// Srcプロパティ設定時の値を1行テキストで取り出します。
    /// </summary>
    [JsonProperty("Src")]
    internal string SrcValue
    {
      get
      {
        // Follows the same rule as PnValue: a live Port or Node reference wins over the stored Src
        // text.
        if (source is Port p) return p.Gid;
        if (source is Node n) return n.Gid;
        return srcValue;
      }
      set { srcValue = value; }
    }

    [JsonIgnore]
    [EditRule(ReferOnly = true, DisableNew = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
    public object Source
    {
      get { return source; }
      set
      {
        if (value is null || value is Port || value is Node)
          source = value;
      }
    }

    /// <summary>
    /// Destプロパティ設定時の値を1行テキストで取り出します。
    /// </summary>
    [JsonProperty("Dest")]
    internal string DestValue
    {
      get
      {
        // Follows the same rule as PnValue: a live Port or Node reference wins over the stored
        // Dest text.
        if (destination is Port p) return p.Gid;
        if (destination is Node n) return n.Gid;
        return destValue;
      }
      set { destValue = value; }
    }

    [JsonIgnore]
    [EditRule(ReferOnly = true, DisableNew = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
    public object Destination
    {
      get { return destination; }
      set
      {
        if (value is null || value is Port || value is Node)
          destination = value;
      }
    }

    /// <summary>
    /// アーク群を取得する
    /// </summary>
    [JsonProperty]
    public ObservableCollection<Arc> Arcs { get; internal set; } = new ObservableCollection<Arc>();

    /// <summary>
    /// Port クラスの新しいインスタンスを初期化する
    /// </summary>
    [JsonConstructor]
    internal Port()
    {
    }

    /// <summary>
    /// Port クラスの新しいインスタンスを初期化する
    /// </summary>
    public Port(string name)
    {
      Name = name;
    }

    /// <summary>
    /// Each string and object pair backs one serialized reference. The string is used only while
    /// its object is null.
    /// </summary>
    private string pnValue;
    private object pn;
    private string srcValue;
    private object source;
    private string destValue;
    private object destination;
  }
}

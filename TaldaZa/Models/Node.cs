using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace TaldaZa.Models
{
  /// <summary>
  /// 搬送路を表すクラス
  /// </summary>
  public sealed class Node : PlacementBase
  {
    /// <summary>
    /// 親Gid属性を取得する
    /// </summary>
    internal string Gid => this.GetId(Parent?.Nodes.IndexOf(this)) ?? Name;

    /// <summary>
    /// 親レイアウトを取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true, ReferOnly = true, DisableNew = true)]
    public Layout Parent { get; internal set; }

    /// <summary>
    /// X位置を取得または設定する
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y位置を取得または設定する
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// 待機数を取得または設定する
    /// </summary>
    public int? Standby { get; set; }

    /// <summary>
    /// アーク群を取得する
    /// </summary>
    [JsonProperty]
    public ObservableCollection<Arc> Arcs { get; internal set; } = new ObservableCollection<Arc>();

    /// <summary>
    /// Node クラスの新しいインスタンスを初期化する
    /// </summary>
    [JsonConstructor]
    internal Node()
    {
    }

    /// <summary>
    /// Node クラスの新しいインスタンスを初期化する
    /// </summary>
    public Node(string name)
    {
      // The base setter trims the name. It also serves as Gid whenever GetId yields null, so a
      // node can still be referenced by name.
      Name = name;
    }
  }
}

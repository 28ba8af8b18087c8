/*
 * Provides the fields shared by placed items: name, visibility, color and extended attributes. Idx
 * is the position number that owning collections assign, and Id is derived from it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Dynamic;

namespace TaldaZa.Models
{
  /// <summary>
  /// 配置物の基本クラスです
  /// </summary>
  public class PlacementBase
  {
    /// <summary>
    /// Written by the owners' collection handlers (Layout for stations and nodes, Station for
    /// ports) and renumbered when items are removed.
    /// </summary>
    internal int Idx;

    /// <summary>
    /// Id属性を取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public string Id => this.GetId(Idx);

    private string name;
    /// <summary>
    /// 名称を取得または設定する
    /// </summary>
    [JsonProperty(Order = -3)]
    [EditRule(Mandatory = true)]
    public string Name
    {
      get { return name; }
      // A null value is accepted and stored as null; other values are trimmed, but the comparison
      // uses the untrimmed input.
      set { if (name != value) name = value?.Trim(); }
    }

    /// <summary>
    /// 表示有無を取得または設定する
    /// </summary>
    [JsonProperty(Order = -3)]
    [EditRule(Ignore = true)]
    public bool? Hidden { get; set; }

    /// <summary>
    /// 色を取得・設定する
    /// </summary>
    [JsonProperty(Order = -3)]
    public string Color { get; set; }

    /// <summary>
    /// 拡張属性構造にアクセスする
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public dynamic Extended => ExtendedValue.GetValue();

    /// <summary>
    /// 拡張属性構造にアクセスできる生の値
    /// </summary>
    [JsonProperty("Extended")]
    internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();
  }
}

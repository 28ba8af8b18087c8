/*
 * Holds one layout: its stations, nodes, annotations, spaces and transport activities, plus
 * optional background, geometry and extended attributes. The constructor subscribes to change
 * notifications on several collections. Station and node additions get this layout as Parent and a
 * running Idx. Removing stations also purges the project's station activities, transport
 * activities and rendering statuses that still point at them. When Parent is null, that cleanup is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// レイアウトデータを表すクラス
  /// </summary>
  public sealed class Layout
  {
    /// <summary>
    /// Layout クラスの新しいインスタンスを初期化する
    /// </summary>
    public Layout(string name, string desc = null) : this()
    {
      // The public constructor chains to this() first, so the collection handlers are wired before
      // any item can be added.
      Name = name;
      if (!string.IsNullOrEmpty(desc)) Desc = desc;
    }

    /// <summary>
    /// Layout クラスの新しいインスタンスを初期化する
    /// </summary>
    [JsonConstructor]
    internal Layout()
    {
      // The ParentPorts, Annotations and Spaces handlers are empty, so items in those collections
      // get no Parent or Idx from here.
      ParentPorts.CollectionChanged += ParentPorts_CollectionChanged;
      Stations.CollectionChanged += Stations_CollectionChanged;
      Nodes.CollectionChanged += Nodes_CollectionChanged;
      Annotations.CollectionChanged += Annotations_CollectionChanged;
      Spaces.CollectionChanged += Spaces_CollectionChanged;
    }

    /// <summary>
    /// 親プロジェクトを取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public Project Parent { get; internal set; }

    [JsonProperty]
    internal int? Id { get; set; }

    [JsonProperty]
    internal int? ParentId { get; set; }

    [JsonProperty]
    internal string ModuleName { get; set; }

    /// <summary>
    /// Stored as a tick count under the name "Updated"; the Updated property converts it, and null
    /// gives DateTime.MinValue.
    /// </summary>
    [JsonProperty("Updated")]
    internal long? UpdatedLong { get; set; }

    /// <summary>
    /// ファイルを保存した日時を取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public DateTime Updated => new DateTime(UpdatedLong.GetValueOrDefault());

    private string name;
    /// <summary>
    /// 名称
    /// </summary>
    [EditRule(Mandatory = true)]
    public string Name
    {
      get { return name; }
      set
      {
        // Unlike PlacementBase.Name, a null, empty or whitespace-only name throws, so a layout
        // always keeps a non-blank name.
        if (string.IsNullOrWhiteSpace(value))
          throw new ArgumentNullException();
        // The comparison runs on the untrimmed value; for example, with name "A", setting " A "
        // passes the check and stores "A" again.
        if (name != value)
          name = value.Trim();
      }
    }

    /// <summary>
    /// 摘要
    /// </summary>
    public string Desc { get; set; }

    /// <summary>
    /// サイズ
    /// </summary>
    public string Size { get; set; }

    /// <summary>
    /// スナップするかどうか
    /// </summary>
    public bool? Snap { get; set; }

    /// <summary>
    /// 選択されているかどうか
    /// </summary>
    [EditRule(Ignore = true)]
    public bool? Selected { get; set; }

    /// <summary>
    /// 背景画像情報
    /// </summary>
    [EditRule(ReferOnly = true)]
    public ImageInfo Background { get; set; }

    /// <summary>
    /// 拡張属性構造にアクセスする
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public dynamic Extended => ExtendedValue.GetValue();

    /// <summary>
    /// 幾何学情報を取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(Ignore = true)]
    public Geometry Geometry { get; internal set; } = new Geometry();

    /// <summary>
    /// 単位を取得または設定する
    /// </summary>
    [EditRule(Ignore = true)]
    public UnitOfLength Unit { get; set; } = UnitOfLength.m;

    /// <summary>
    /// セルサイズを取得または設定する
    /// </summary>
    public double? CellSize { get; set; } = 1;

    /// <summary>
    /// 親ポート群を取得する
    /// </summary>
    [JsonProperty]
    [EditRule(Ignore = true)]
    public ObservableCollection<Node> ParentPorts { get; internal set; } = new ObservableCollection<Node>();

    /// <summary>
    /// 材料処理クラスを取得する
    /// </summary>
    [JsonProperty]
    [EditRule(EditBelowOnly = true)]
    public ObservableCollection<Station> Stations { get; internal set; } = new ObservableCollection<Station>();

    /// <summary>
    /// 搬送路クラスを取得する
    /// </summary>
    [JsonProperty]
    [EditRule(EditBelowOnly = true)]
    public ObservableCollection<Node> Nodes { get; internal set; } = new ObservableCollection<Node>();

    /// <summary>
    /// 注記クラスを取得する
    /// </summary>
    [JsonProperty]
    [EditRule(EditBelowOnly = true)]
    public ObservableCollection<Annotation> Annotations { get; internal set; } = new ObservableCollection<Annotation>();

    /// <summary>
    /// 領域クラスを取得する
    /// </summary>
    [JsonProperty]
    [EditRule(Ignore = true, EditBelowOnly = true)]
    public ObservableCollection<Space> Spaces { get; internal set; } = new ObservableCollection<Space>();

    /// <summary>
    /// 静的搬送アクティビティを取得する
    /// </summary>
    [JsonProperty]
    [EditRule(EditBelowOnly = true)]
    public ObservableCollection<StaticTransportActivity> StaticTransportActivities { get; internal set; } = new ObservableCollection<StaticTransportActivity>();

    /// <summary>
    /// 拡張属性構造にアクセスするための内部プロパティ
    /// </summary>
    [JsonProperty("Extended")]
    internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

    /// <summary>
    /// Next Idx to hand out on add; an added item takes the counter value rather than its position,
    /// while removals renumber by position.
    /// </summary>
    private int stationIdx = 0;
    private int nodeIdx = 0;

    private void ParentPorts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
    }
    private void Stations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
      {
        // Replace runs this branch and then the removal branch below, which renumbers every
        // station again.
        foreach (Station station in e.NewItems)
        {
          station.Parent = this;
          station.Idx = stationIdx++;
        }
      }
      if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
      {
        foreach (Station station in e.OldItems)
        {
          station.Parent = null;
          // Without a parent project there are no activity lists to clean, so only Parent is
          // cleared.
          if (Parent == null) continue;
          // Each query is copied with ToArray before removing, because the source list cannot be
          // changed while it is being enumerated.
          var sas = Parent.StationActivities.Where(x => x.Station == station).ToArray();
          foreach (var sa in sas)
            Parent.StationActivities.Remove(sa);
          // A transport activity is dropped if the station is either its start (Station) or its
          // next stop (NextStation).
          var tas = Parent.TransportActivities.Where(x => x.Station == station || x.NextStation == station).ToArray();
          foreach (var ta in tas)
            Parent.TransportActivities.Remove(ta);
          var sss = Parent.RenderingCondition.StationStatus.Where(x => x.Station == station).ToArray();
          foreach (var ss in sss)
            Parent.RenderingCondition.StationStatus.Remove(ss);
        }
        // Renumbers by list position; for example, after removing the middle of three stations
        // indexed 0, 1, 2, the remaining two become 0 and 1 and the counter becomes 2.
        stationIdx = 0;
        foreach (var station in Stations)
          station.Idx = stationIdx++;
      }
      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        stationIdx = 0;
        // A Reset carries no OldItems, so the cleared stations are recovered from project
        // references whose Parent is still this layout. The null-conditional check skips
        // activities with no NextStation, and Distinct keeps a station that is referenced several
        // times from being processed repeatedly.
        var removed = Parent == null ? new Station[0] : Parent.StationActivities.Select(x => x.Station)
          .Concat(Parent.TransportActivities.SelectMany(x => new[] { x.Station, x.NextStation }))
          .Concat(Parent.RenderingCondition.StationStatus.Select(x => x.Station))
          .Where(x => x?.Parent == this).Distinct().ToArray();
        // Re-enters this handler as a Remove, which reuses the parent clearing, purging and
        // renumbering above.
        Stations_CollectionChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
      }
    }
    /// <summary>
    /// Node bookkeeping follows the station pattern but handles only Add, Remove and Reset, and it
    /// touches no project-level lists.
    /// </summary>
    private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        foreach (Node node in e.NewItems)
        {
          node.Parent = this;
          node.Idx = nodeIdx++;
        }
      }
      if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        foreach (Node node in e.OldItems)
        {
          node.Parent = null;
        }
        nodeIdx = 0;
        foreach (var node in Nodes)
          node.Idx = nodeIdx++;
      }
      // Only the counter is reset here; the cleared nodes keep their Parent and Idx values.
      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        nodeIdx = 0;
      }
    }
    private void Annotations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
    }
    private void Spaces_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
    }
  }
}

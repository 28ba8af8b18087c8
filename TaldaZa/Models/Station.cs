using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TaldaZa.Models
{
  /// <summary>
  /// 材料処理を表すクラス
  /// </summary>
  public sealed class Station : PlacementBase
  {
    /// <summary>
    /// 親Gid属性を取得する
    /// </summary>
    internal string Gid => this.GetId(Parent?.Stations.IndexOf(this));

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
    /// 横幅を取得または設定する
    /// </summary>
    public double H { get; set; }

    /// <summary>
    /// 縦幅を取得または設定する
    /// </summary>
    public double V { get; set; }

    /// <summary>
    /// 摘要を取得または設定する
    /// </summary>
    public string Desc { get; set; }

    /// <summary>
    /// 並列数を取得または設定する
    /// </summary>
    public int? Parallel { get; set; }

    /// <summary>
    /// シリアライズ用の稼働時間割グループのインデックス
    /// </summary>
    [JsonProperty("WorkingHourGroup")]
    internal int WorkingHourGroupIndex
    {
      // A linked group supplies its own index. Otherwise the value read from JSON is kept, where
      // -1 means none.
      get { return WorkingHourGroup?.Index ?? workingHourGroupIndex; }
      set { workingHourGroupIndex = value; }
    }
    private int workingHourGroupIndex = -1;

    /// <summary>
    /// 稼働時間割グループを取得または設定する
    /// </summary>
    [JsonIgnore]
    [EditRule(ReferOnly = true)]
    public WorkingHourGroup WorkingHourGroup { get; set; }

    /// <summary>
    /// 搬送路入出力の合計バッファ容量を取得または設定する
    /// </summary>
    public int? TotalBufferSize { get; set; }

    /// <summary>
    /// 搬送路入口バッファ容量を取得または設定する
    /// </summary>
    public int? InputBufferSize { get; set; }

    /// <summary>
    /// 搬送路出口バッファ容量を取得または設定する
    /// </summary>
    public int? OutputBufferSize { get; set; }

    /// <summary>
    /// MTBF(平均故障間隔)オプションを取得または設定する
    /// </summary>
    public string MTBF { get; set; }

    /// <summary>
    /// MTTR(平均復旧時間)オプションを取得または設定する
    /// </summary>
    public string MTTR { get; set; }

    /// <summary>
    /// 取付口群を取得する
    /// </summary>
    [JsonProperty]
    public ObservableCollection<Port> Ports { get; internal set; } = new ObservableCollection<Port>();

    /// <summary>
    /// ハイパーリンク配列を取得する
    /// </summary>
    [JsonProperty]
    public ObservableCollection<Hyperlink> Hyperlinks { get; internal set; } = new ObservableCollection<Hyperlink>();

    /// <summary>
    /// Station クラスの新しいインスタンスを初期化する
    /// </summary>
    [JsonConstructor]
    internal Station()
    {
      // The JSON constructor subscribes as well, so ports loaded from a file also get their parent
      // and index.
      Ports.CollectionChanged += Ports_CollectionChanged;
    }

    /// <summary>
    /// Station クラスの新しいインスタンスを初期化する
    /// </summary>
    public Station(string name, string desc = null) : this()
    {
      Name = name;
      if (!string.IsNullOrEmpty(desc))
        Desc = desc;
      // New stations default to one parallel; the JSON constructor leaves Parallel null.
      Parallel = 1;
    }

    private int portIdx = 0;

    /// <summary>
    /// portidxを連番で設定
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Ports_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        foreach (Port port in e.NewItems)
        {
          port.Parent = this;
          // Indexes are handed out in the order ports are added.
          port.Idx = portIdx++;
        }
      }
      if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        foreach (Port port in e.OldItems)
        {
          port.Parent = null;
        }
        // After a removal, indexes are renumbered 0..n-1 in collection order. For example,
        // removing the port at 1 from 0, 1, 2 leaves 0, 1.
        portIdx = 0;
        foreach (var port in Ports)
          port.Idx = portIdx++;
      }
      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        // A reset carries no old items, so only the counter restarts.
        portIdx = 0;
      }
    }
  }
}

/*
 * Models an arc that ends at a Port or a Node, on top of the shared placement fields. Destination
 * holds the live object and is not serialized; DestValue writes it out as that object's Gid and,
 * on load, keeps the Dest text in destValue.
 */
using Newtonsoft.Json;

namespace TaldaZa.Models
{
  /// <summary>
  /// 取付口と搬送網を結ぶアークを表すクラス
  /// </summary>
  public sealed class Arc : PlacementBase
  {
    /// <summary>
    /// 終点を表す１行テキストを取得する
    /// </summary>
    [JsonProperty("Dest")]
    internal string DestValue
    {
      get
      {
        // An assigned object takes precedence over the stored text, so the written Dest follows
        // the target's current Gid.
        if (destination is Port p) return p.Gid;
        if (destination is Node n) return n.Gid;
        return destValue;
      }
      set { destValue = value; }
    }

    /// <summary>
    /// 終点を取得する
    /// </summary>
    [JsonIgnore]
    [EditRule(ReferOnly = true, DisableNew = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
    public object Destination
    {
      get { return destination; }
      set
      {
        // Values of any other type are ignored without error, and the previous destination stays
        // in place.
        if (value is null || value is Port || value is Node)
          destination = value;
      }
    }

    /// <summary>
    /// 双方向かどうかを取得または設定する
    /// </summary>
    public bool? Twoway { get; set; }

    /// <summary>
    /// 上限を取得または設定する
    /// </summary>
    public double? Limit { get; set; }

    /// <summary>
    /// Arc クラスの新しいインスタンスを初期化する
    /// </summary>
    [JsonConstructor]
    internal Arc()
    {
    }

    /// <summary>
    /// Arc クラスの新しいインスタンスを初期化する
    /// </summary>
    public Arc(string name)
    {
      Name = name;
    }
    /// <summary>
    /// Holds the Dest text read during deserialization; DestValue returns it only while destination
    /// is neither a Port nor a Node.
    /// </summary>
    private string destValue;
    private object destination;
  }
}

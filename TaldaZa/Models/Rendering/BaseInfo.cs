/*
 * Base record for logged items, with Id and Name set at construction and a LayoutId that can be
 * filled in afterwards.
 */
namespace TaldaZa.Models.Rendering
{
    public class BaseInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string LayoutId { get; set; }

        public BaseInfo(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}

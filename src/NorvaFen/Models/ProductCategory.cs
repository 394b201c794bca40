/*
 * Category id and name; ToString returns the name so list controls can show the object directly.
 */
namespace NorvaFen.Models
{
    public sealed class ProductCategory
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}

/*
 * Key and value pair carried by a license. Both parts are set only through the constructor, and
 * the value may be of any type.
 */
namespace Link.Licensing.Model.Models
{
    public class Quota
    {
        public string Key { get; private set; }
        public object Value { get; private set; }

        public Quota(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }
}

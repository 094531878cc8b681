/*
 * Lets a list move an item to a new key, reporting success.
 */
namespace VALRELIO.Studio.Metadata.References.Model
{
    public interface IKeyedList
    {
        bool ChangeItemKey(object item,object itemKey);
    }
}

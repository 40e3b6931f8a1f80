/*
 * Contract for an entity exposing a display name and URL, both settable.
 */
namespace BlackFriday.Core.Business.Entities
{
    public interface IResult
    {
        string Name { get; set; }
        string Url { get; set; }
    }
}

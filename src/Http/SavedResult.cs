/*
 * Pairs a document identifier with its revision string.
 */
namespace MelveFen.Http
{
    public class SavedResult
    {
      public string Id { get; set; }
        public string Rev { get; set; }
    }
}

/*
 * Holds a node's name, downloaded file location and source URL.
 */
namespace Node_Manager
{
    public struct ConnInfo
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string URL { get; set; }
    }
}

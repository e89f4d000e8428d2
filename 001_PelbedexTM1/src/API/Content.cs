/*
 * Holds one node of a content tree read with Newtonsoft.Json; Contents and PrivateContents nest
 * further Content objects, so one node can carry a whole subtree.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API;

public class Content
{
    [JsonProperty("@odata.type")]
    public string Type { get; set; }

    public string ID { get; set; }

    public string Name { get; set; }

    public string Path { get; set; }

    public string URL { get; set; }

    public bool isPrivate { get; set; }

    public Document Document { get; set; }

    public List <Content> Contents { get; set; }

    public List<Content> PrivateContents { get; set; }
}

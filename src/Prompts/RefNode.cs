/*
 * Defines a tree node used for reference folders and items; each node has a type, an Id, a label,
 * image paths and child nodes. Data-contract serialization saves every member except TreeItem,
 * which ties the node to its on-screen TreeViewItem.
 */
using Google.Cloud.Firestore;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Documents;

namespace LittleHelper.Prompts
{
    [DataContract]
    public class RefNode
    {
        [DataMember]
        public RefNodeType NodeType { get; set; }

        [IgnoreDataMember]
        public TreeViewItem TreeItem { get; set; }

        /// <summary>
        /// Each node created in code gets a new GUID string, so nodes made this way never share an
        /// Id.
        /// </summary>
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [DataMember]
        public string Label { get; set; } = "New Item";

        [DataMember]
        public List<string> ImagePaths { get; set; } = new List<string>();

        [DataMember]
        public List<RefNode> Children { get; set; } = new List<RefNode>();
    }

    public enum RefNodeType
    {
        Folder,
        Item
    }
}

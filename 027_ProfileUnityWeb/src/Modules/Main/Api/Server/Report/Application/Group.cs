/*
 * ARTestData fills these lists: ParentGroups and ChildGroups link direct neighbours,
 * AllParentGroups holds each ancestor once, Users holds direct members, and AllUsers holds members
 * of this group or any descendant.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class Group
    {
        public string Name { get; set; }

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public List<User> Users { get; set; } = new List<User>();
        public List<User> AllUsers { get; set; } = new List<User>();
        public List<Group> ChildGroups { get; set; } = new List<Group>();
        public List<Group> ParentGroups { get; set; } = new List<Group>();
        public List<Group> AllParentGroups { get; set; } = new List<Group>();
    }
}

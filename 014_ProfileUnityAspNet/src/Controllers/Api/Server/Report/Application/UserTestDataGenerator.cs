using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    /// <summary>
    /// Sample users for the debug report data: each joins between minimumMemberships and
    /// membershipRange of the given groups (direct membership only), picked with a fixed seed so
    /// every run builds the same sample.
    /// </summary>
    static class UserTestDataGenerator
    {
        public static List<User> Generate(int numberOfUsers, List<Group> groups, int membershipRange, int minimumMemberships = 1)
        {
            var random = new Random(numberOfUsers);
            var users = new List<User>();
            for (var i = 1; i <= numberOfUsers; i++)
            {
                var memberships = random.Next(minimumMemberships, Math.Max(minimumMemberships, Math.Min(membershipRange, groups.Count)) + 1);
                users.Add(new User
                {
                    Name = $"user{i}@example.com",
                    ParentGroups = groups.OrderBy(_ => random.Next()).Take(memberships).ToList()
                });
            }
            return users;
        }
    }
}

/*
 * Builds the schema, audiences and users that the audit tests feed to AdWorker's private
 * CheckUser. Check reaches CheckUser by reflection on a worker made without its constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Schema;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;

namespace Prinetor.Tests.Support
{
    /// <summary>
    /// Schemas, audiences and users for the audit tests, checked through AdWorker's own rule check.
    /// </summary>
    public static class AuditFixtures
    {
        public const string SchemaJson = @"{
  ""$id"": ""http://rules.example.com/user.json"",
  ""type"": ""object"",
  ""properties"": {
    ""givenname"": { ""type"": ""string"" },
    ""sn"": { ""type"": ""string"" },
    ""mail"": { ""type"": ""string"", ""pattern"": ""^[^@]+@[^@]+\\.[a-z]+$"" },
    ""title"": { ""type"": ""string"" }
  },
  ""required"": [ ""givenname"", ""sn"", ""mail"", ""title"" ]
}";

        public static Audience Audience(string id, bool master = false)
        {
            // Each call parses its own schema instance; Master is false unless asked for.
            return new Audience { AudienceId = id, Schema = JSchema.Parse(SchemaJson), Master = master };
        }

        public static User User(Guid guid, string dn, params (string Name, object Value)[] properties)
        {
            // UserName is set to the DN as well.
            var user = new User { ObjectGuidBytes = guid.ToByteArray(), DistinguishedName = dn, UserName = dn };
            foreach (var (name, value) in properties)
            {
                // A repeated name overwrites the earlier value.
                user.Properties[name] = value;
            }
            // Email is null when there is no mail property; a mail value that is not a string
            // throws InvalidCastException here.
            user.Email = user.Properties.TryGetValue("mail", out var mail) ? (string)mail : null;
            return user;
        }

        /// <summary>
        /// AdWorker's private CheckUser, as the audit calls it for each user and audience.
        /// </summary>
        public static AuditResult Check(User user, Audience audience)
        {
            var worker = AdWorkerBehindLicence.Create("127.0.0.1:1");
            var checkUser = typeof(AdWorker).GetMethod("CheckUser", BindingFlags.Instance | BindingFlags.NonPublic);
            // Exceptions thrown inside CheckUser arrive wrapped in TargetInvocationException.
            return (AuditResult)checkUser.Invoke(worker, new object[] { user, audience });
        }
    }
}

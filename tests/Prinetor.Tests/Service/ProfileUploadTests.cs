using System;
using System.Collections.Generic;
using System.Linq;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Models;
using Xunit;

namespace Prinetor.Tests.Service
{
    public class ProfileUploadTests : ServiceTest
    {
        public ProfileUploadTests(StandInFixture fixture) : base(fixture) { }

        private static List<User> Users(int count)
        {
            // All users share this one manager. The manager has a title, but only mail is
            // requested, so the title should not be sent.
            var manager = AuditFixtures.User(Guid.NewGuid(), "CN=Boss", ("mail", "boss@corp.example.com"), ("title", "Head"));
            return Enumerable.Range(0, count).Select(i =>
            {
                var user = AuditFixtures.User(Guid.NewGuid(), $"CN=U{i}", ("mail", $"u{i}@corp.example.com"));
                user.Manager = manager;
                return user;
            }).ToList();
        }

        [Fact]
        public void Profiles_are_sent_200_per_batch_under_one_batch_id()
        {
            var users = Users(450);
            var batchId = Guid.NewGuid();

            SignedIn(out _).UploadProfiles(users, batchId, new List<string> { "mail" });

            // 450 users in batches of 200 give 200, 200 and 50, each gzipped and tagged with the
            // same batch id.
            Assert.Equal(new[] { 200, 200, 50 }, State.ProfileBatches.Select(b => b.Users.Count));
            Assert.All(State.ProfileBatches, b => Assert.Equal((batchId.ToString(), true), (b.BatchId, b.Gzipped)));
            var sent = State.ProfileBatches.SelectMany(b => b.Users).ToList();
            Assert.Equal(users.Select(u => u.Email), sent.Select(u => u.GetProperty("mail").GetString()));
            // The manager is sent as an object of only the requested properties.
            var manager = sent[0].GetProperty("manager");
            Assert.Equal("boss@corp.example.com", manager.GetProperty("mail").GetString());
            Assert.False(manager.TryGetProperty("title", out _));
        }

        [Fact]
        public void A_refused_profile_batch_is_skipped_and_the_others_still_arrive()
        {
            var users = Users(450);
            // With skipCount 1, the first PUT succeeds and the second is refused. The third is
            // still sent, so users 0 to 199 and 400 to 449 arrive, and 200 to 399 are lost.
            State.RefuseNext("PUT", "/external-users/onpremises", skipCount: 1);

            SignedIn(out _).UploadProfiles(users, Guid.NewGuid(), new List<string>());

            Assert.Equal(3, State.Requests.Count(r => r.Method == "PUT"));
            Assert.Equal(users.Take(200).Concat(users.Skip(400)).Select(u => u.Email),
                State.ProfileBatches.SelectMany(b => b.Users).Select(u => u.GetProperty("mail").GetString()));
        }
    }
}

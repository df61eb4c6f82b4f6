/*
 * Orders xUnit's test collections so that the collection named AppExitCollection, whose tests end
 * the shared app, runs after every other collection. It also declares that collection with an
 * AppFixture collection fixture.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("ThunderboltControl.Tests.App.AppExitLastOrderer", "Tests")]

namespace ThunderboltControl.Tests.App
{
    /// <summary>
    /// Runs the collection whose tests end the shared app after all the others.
    /// </summary>
    public sealed class AppExitLastOrderer : ITestCollectionOrderer
    {
        /// <summary>
        /// This must equal the name in the CollectionDefinition below, because the orderer matches
        /// on DisplayName.
        /// </summary>
        public const string AppExitCollection = "App, ended by the test";

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy on a bool puts false before true and is stable. Collections A, Exit, B
            // become A, B, Exit.
            return testCollections.OrderBy(c => c.DisplayName == AppExitCollection);
        }
    }

    [CollectionDefinition(AppExitLastOrderer.AppExitCollection)]
    public sealed class AppExitCollection : ICollectionFixture<AppFixture>
    {
    }
}

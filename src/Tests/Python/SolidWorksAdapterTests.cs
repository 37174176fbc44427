/*
 * Exercises a static facade whose state persists across tests: callbacks, current suggestion and
 * CAD ids, a restore cache of the last suggestion list, and an injectable operations object. Each
 * test therefore runs between a Reset in setup and, in teardown, a Reset plus a restore of the
 * prior Ops. Suggestion tests push lists through UpdateSuggestions, observe them via
 * OnSuggestionsUpdated and OnShadowChanged, and check how restore and the two clear calls affect
 * the cache. The Ops tests call sketch, transaction, shadow and recovery operations twice. With
 * nothing injected they expect null, false or empty results. With a recording fake they check that
 * inputs reach it and its results come back.
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Python;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Python;

/// <summary>
/// The Python-facing facade. Covers the suggestion and shadow
/// callbacks, the restore cache, the safe defaults while `Ops` is unset, delegation
/// to an injected `Ops` implementation, and `Reset`.
/// </summary>
[TestFixture]
public class SolidWorksAdapterTests
{
    /// <summary>Fake operations that record the inputs they receive.</summary>
    private sealed class FakeSwOps : ISwOps
    {
        /// <summary>
        /// Each Last*Token field holds the token from the most recent call of the matching method.
        /// They start null, so an assertion on one proves the facade reached that method.
        /// </summary>
        public string LastGetSketchNameToken;
        public string LastTxStartToken;
        public bool LastTxStartTrial;
        public string LastReadSketchToken;
        public string LastAddEntityToken;
        public string LastIsOverconstrainedToken;
        public string LastCalcShadowsToken;
        /// <summary>
        /// Captured so the delegation test can confirm that the pre-apply sketch and the cache
        /// passed to CalculateShadows arrive unchanged, the cache by reference.
        /// </summary>
        public object LastPreApplySketch;
        public EntityCache LastApplyCache;
        /// <summary>
        /// Set only by TxCommit and TxAbort, which take no input and would otherwise leave no trace
        /// of being called.
        /// </summary>
        public bool TxCommitCalled;
        public bool TxAbortCalled;

        /// <summary>
        /// The fixed "sketch-data" result lets the test tell the implementation's value apart from
        /// the facade's null default.
        /// </summary>
        public object ReadSketch(string cadOperationToken)
        {
            this.LastReadSketchToken = cadOperationToken;
            return "sketch-data";
        }

        /// <summary>
        /// Records only the token and ignores entity and cache. The fixed "entity" result
        /// distinguishes delegation from the null default.
        /// </summary>
        public object AddEntity(object entity, string cadOperationToken, EntityCache cache)
        {
            this.LastAddEntityToken = cadOperationToken;
            return "entity";
        }

        /// <summary>
        /// Returns true, the opposite of the facade's false default, so a true result can only come
        /// from delegation.
        /// </summary>
        public bool IsOverconstrained(string cadOperationToken)
        {
            this.LastIsOverconstrainedToken = cadOperationToken;
            return true;
        }

        public string GetSketchName(string cadOperationToken)
        {
            this.LastGetSketchNameToken = cadOperationToken;
            return "name";
        }

        public bool TxStart(string cadOperationToken, bool trial)
        {
            this.LastTxStartToken = cadOperationToken;
            this.LastTxStartTrial = trial;
            return true;
        }

        /// <summary>
        /// Always true, the opposite of the false returned with no Ops, so the last assertion of
        /// the delegation test passes only through delegation.
        /// </summary>
        public bool TxActive()
        {
            return true;
        }

        public bool TxCommit()
        {
            this.TxCommitCalled = true;
            return true;
        }

        public bool TxAbort()
        {
            this.TxAbortCalled = true;
            return true;
        }

        public bool TxReleaseAbandoned()
        {
            return true;
        }

        public bool RecoverAbandoned()
        {
            return true;
        }

        public List<GeometryGroup> CalculateShadows(string cadOperationToken, object activeGroup, string geometryId,
            object preApplySketch, EntityCache cache)
        {
            this.LastCalcShadowsToken = cadOperationToken;
            this.LastPreApplySketch = preApplySketch;
            this.LastApplyCache = cache;
            // An empty but non-null list, distinct from the null the facade returns when no Ops is
            // set.
            return new List<GeometryGroup>();
        }
    }

    /// <summary>
    /// Saves the current `Ops` and resets the facade before each test; the saved
    /// `Ops` is put back after each test.
    /// </summary>
    [SetUp]
    public void ResetFacade()
    {
        // Ops is saved before Reset because Reset nulls it, as Reset_ClearsAllFacadeState asserts.
        // Without this, an implementation installed outside this fixture would be lost.
        this._savedOps = SolidWorksAdapter.Ops;
        SolidWorksAdapter.Reset();
    }

    [TearDown]
    public void RestoreFacade()
    {
        // Reset runs first so callbacks and caches set by the test are cleared, and only then is
        // the saved Ops reinstated. The reverse order would null it again.
        SolidWorksAdapter.Reset();
        SolidWorksAdapter.Ops = this._savedOps;
    }

    private ISwOps _savedOps;

    /// <summary>
    /// Builds a suggestion whose Name equals its Id. withGeometry attaches a one-item Geometry list
    /// that shadow tests compare by reference; otherwise Geometry stays null.
    /// </summary>
    private static SuggestionReference Ref(string id, bool withGeometry = false)
    {
        return new SuggestionReference
        {
            Id = id, Name = id, Geometry = withGeometry ? new List<GeometryGroup> { new GeometryGroup() } : null
        };
    }

    [Test]
    public void UpdateSuggestions_ForwardsToCallback_AndStampsIds()
    {
        List<SuggestionReference> received = null;
        // The lambda keeps the pushed list itself, so AreSame below checks that the facade
        // forwards the caller's instance, not a copy.
        SolidWorksAdapter.OnSuggestionsUpdated = s => received = s;

        var suggestions = new List<SuggestionReference> { Ref("a"), Ref("b") };
        SolidWorksAdapter.UpdateSuggestions(suggestions, "sugg-1", "cad-1");

        Assert.AreSame(suggestions, received, "pushed suggestions reach the UI callback");
        Assert.AreEqual("sugg-1", SolidWorksAdapter.CurrentSuggestionId);
        Assert.AreEqual("cad-1", SolidWorksAdapter.CurrentCadId);
    }

    [Test]
    public void UpdateSuggestions_NullIds_PreservePreviousIds()
    {
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>(), "sugg-1", "cad-1");

        // Null ids on a later push are expected to leave the previous ids in place rather than
        // overwrite them with null.
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>(), null, null);

        Assert.AreEqual("sugg-1", SolidWorksAdapter.CurrentSuggestionId);
        Assert.AreEqual("cad-1", SolidWorksAdapter.CurrentCadId);
    }

    [Test]
    public void UpdateSuggestions_FirstHasGeometry_ShowsItsShadow()
    {
        List<GeometryGroup> shown = null;
        bool fired = false;
        SolidWorksAdapter.OnShadowChanged = g =>
        {
            shown = g;
            fired = true;
        };

        var first = Ref("a", withGeometry: true);
        // Only the first suggestion carries geometry. The test expects the facade to pass that
        // exact list, not the second item's null, as the shadow.
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference> { first, Ref("b") }, null, null);

        Assert.IsTrue(fired, "OnShadowChanged fires for the first suggestion");
        Assert.AreSame(first.Geometry, shown);
    }

    [Test]
    public void UpdateSuggestions_Empty_ClearsShadow()
    {
        // Recording every call lets the test require exactly one shadow notification, with a null
        // argument, for an empty list.
        var calls = new List<List<GeometryGroup>>();
        SolidWorksAdapter.OnShadowChanged = g => calls.Add(g);

        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>(), null, null);

        Assert.AreEqual(1, calls.Count);
        Assert.IsNull(calls[0], "empty suggestions clear the shadow overlay");
    }

    [Test]
    public void RestoreLastSuggestions_ReshowsLastComputedSet()
    {
        var original = new List<SuggestionReference> { Ref("a"), Ref("b") };
        SolidWorksAdapter.UpdateSuggestions(original, "sugg-1", "cad-1");

        // The callback is attached only after the update, so the only push it can see is the one
        // made by RestoreLastSuggestions.
        List<SuggestionReference> restored = null;
        SolidWorksAdapter.OnSuggestionsUpdated = s => restored = s;
        SolidWorksAdapter.RestoreLastSuggestions();

        Assert.AreSame(original, restored, "restore re-shows the cached set, no recompute");
        Assert.AreEqual("sugg-1", SolidWorksAdapter.CurrentSuggestionId);
    }

    [Test]
    public void ShowShadowForSuggestion_UnknownId_ClearsShadow()
    {
        // The cache holds only id "a", so "does-not-exist" cannot match. The shadow is expected to
        // be cleared with null rather than left showing "a".
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>
        {
            Ref("a", withGeometry: true)
        }, null, null);

        List<GeometryGroup> shown = null;
        bool fired = false;
        SolidWorksAdapter.OnShadowChanged = g =>
        {
            shown = g;
            fired = true;
        };

        SolidWorksAdapter.ShowShadowForSuggestion("does-not-exist");

        Assert.IsTrue(fired);
        Assert.IsNull(shown, "navigating to an unknown id clears the shadow");
    }

    [Test]
    public void ClearSuggestionCache_ThenRestore_ShowsEmpty()
    {
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>
        {
            Ref("a")
        }, "sugg-1", "cad-1");

        // After this call, the single cached item must not come back. A null push would fail
        // IsNotNull before the Count check.
        SolidWorksAdapter.ClearSuggestionCache();

        List<SuggestionReference> restored = null;
        SolidWorksAdapter.OnSuggestionsUpdated = s => restored = s;
        SolidWorksAdapter.RestoreLastSuggestions();

        Assert.IsNotNull(restored);
        Assert.AreEqual(0, restored.Count, "after the cache is cleared, restore shows an empty panel, not stale items");
    }

    [Test]
    public void ClearSuggestionsDisplay_BlanksUi_ButKeepsRestoreCache()
    {
        var suggestions = new List<SuggestionReference> { Ref("a") };
        SolidWorksAdapter.UpdateSuggestions(suggestions, "sugg-1", "cad-1");

        List<List<SuggestionReference>> pushes = new();
        SolidWorksAdapter.OnSuggestionsUpdated = s => pushes.Add(s);
        // This blanks only what the callback displays, unlike ClearSuggestionCache, so the cached
        // list is still expected by reference afterwards.
        SolidWorksAdapter.ClearSuggestionsDisplay();

        // pushes[0] throws if no push occurred, so this also requires that the clear notifies the
        // callback.
        Assert.AreEqual(0, pushes[0].Count, "display clear pushes an empty list");

        List<SuggestionReference> restored = null;
        SolidWorksAdapter.OnSuggestionsUpdated = s => restored = s;
        SolidWorksAdapter.RestoreLastSuggestions();

        Assert.AreSame(suggestions, restored, "ClearSuggestionsDisplay does not drop the restore cache");
    }

    /// <summary>
    /// With no `Ops` injected, every operation returns a safe default.
    /// </summary>
    [Test]
    public void Ops_Null_OperationsReturnSafeDefaults()
    {
        // ResetFacade has nulled Ops, so every call here takes the facade's no-engine path.
        // GetSketchName is the one that yields an empty string instead of null or false.
        Assert.IsNull(SolidWorksAdapter.SketchIO.ReadSketch("t"));
        Assert.IsNull(SolidWorksAdapter.SketchIO.AddEntity(null, "t", null));
        Assert.IsFalse(SolidWorksAdapter.SketchIO.IsOverconstrained("t"));
        Assert.AreEqual(string.Empty, SolidWorksAdapter.SketchIO.GetSketchName("t"));
        Assert.IsFalse(SolidWorksAdapter.CadTransaction.Start("t", true));
        Assert.IsFalse(SolidWorksAdapter.CadTransaction.Active());
        Assert.IsFalse(SolidWorksAdapter.CadTransaction.Commit());
        Assert.IsFalse(SolidWorksAdapter.CadTransaction.Abort());
        Assert.IsFalse(SolidWorksAdapter.CadTransaction.ReleaseAbandoned());
        Assert.IsFalse(SolidWorksAdapter.RecoverAbandoned());
        Assert.IsNull(SolidWorksAdapter.CalculateShadows("t", null, "g", null, null));
    }

    /// <summary>
    /// `Ops` injected: each operation delegates to the implementation with its
    /// inputs forwarded unchanged - no SolidWorks COM engine.
    /// </summary>
    [Test]
    public void Ops_Injected_DelegatesToImplementation()
    {
        var fake = new FakeSwOps();
        SolidWorksAdapter.Ops = fake;

        var sketch = SolidWorksAdapter.SketchIO.ReadSketch("rt");
        object entity = SolidWorksAdapter.SketchIO.AddEntity(null, "at", null);
        SolidWorksAdapter.SketchIO.GetSketchName("tok");
        bool overconstrained = SolidWorksAdapter.SketchIO.IsOverconstrained("oc");
        var cache = new EntityCache();
        List<GeometryGroup> shadows =
            SolidWorksAdapter.CalculateShadows("cs", null, "g", "pre-sketch", cache);
        // Passing trial as true differs from the fake's initial false, so LastTxStartTrial being
        // true proves the flag was forwarded.
        SolidWorksAdapter.CadTransaction.Start("tok2", true);
        bool commit = SolidWorksAdapter.CadTransaction.Commit();
        bool abort = SolidWorksAdapter.CadTransaction.Abort();
        bool release = SolidWorksAdapter.CadTransaction.ReleaseAbandoned();
        bool recover = SolidWorksAdapter.RecoverAbandoned();

        Assert.AreEqual("rt", fake.LastReadSketchToken);
        Assert.AreEqual("sketch-data", sketch);
        Assert.AreEqual("at", fake.LastAddEntityToken);
        Assert.AreEqual("entity", entity);
        Assert.AreEqual("tok", fake.LastGetSketchNameToken);
        Assert.AreEqual("oc", fake.LastIsOverconstrainedToken);
        Assert.IsTrue(overconstrained, "IsOverconstrained returns the impl's result");
        Assert.AreEqual("cs", fake.LastCalcShadowsToken);
        Assert.IsNotNull(shadows, "CalculateShadows returns the impl's result");
        Assert.AreEqual("pre-sketch", fake.LastPreApplySketch, "CalculateShadows forwards the pre-apply sketch (changed-only highlight)");
        Assert.AreSame(cache, fake.LastApplyCache, "CalculateShadows forwards the apply cache (created-entity highlights)");
        Assert.AreEqual("tok2", fake.LastTxStartToken);
        Assert.IsTrue(fake.LastTxStartTrial, "Start forwards the trial flag");
        Assert.IsTrue(fake.TxCommitCalled);
        Assert.IsTrue(commit, "Commit returns the impl's result");
        Assert.IsTrue(fake.TxAbortCalled);
        Assert.IsTrue(abort, "Abort returns the impl's result");
        Assert.IsTrue(release, "ReleaseAbandoned returns the impl's result");
        Assert.IsTrue(recover, "RecoverAbandoned returns the impl's result");
        Assert.IsTrue(SolidWorksAdapter.CadTransaction.Active(), "the facade returns the injected implementation's result");
    }

    /// <summary>
    /// `Reset` must clear every seam this fixture's setup/teardown relies on,
    /// including the injected `Ops` implementation itself.
    /// </summary>
    [Test]
    public void Reset_ClearsAllFacadeState()
    {
        // Ops and every callback are first set to non-null values, so each IsNull below shows that
        // Reset cleared it rather than that it was never set.
        SolidWorksAdapter.Ops = new FakeSwOps();
        SolidWorksAdapter.OnSuggestionsUpdated = _ => { };
        SolidWorksAdapter.OnShadowChanged = _ => { };
        SolidWorksAdapter.OnDofChanged = _ => { };
        SolidWorksAdapter.OnAcceptSuggestion = _ => { };
        SolidWorksAdapter.OnCancelSuggestion = _ => { };
        SolidWorksAdapter.OnInteraction = (_, __) => { };
        // Populating the ids and the cache gives Reset something to clear. The restore at the end
        // checks that the cache came back empty.
        SolidWorksAdapter.UpdateSuggestions(new List<SuggestionReference>
        {
            Ref("a", withGeometry: true)
        }, "sugg-1", "cad-1");

        SolidWorksAdapter.Reset();

        Assert.IsNull(SolidWorksAdapter.Ops);
        Assert.IsNull(SolidWorksAdapter.OnSuggestionsUpdated);
        Assert.IsNull(SolidWorksAdapter.OnShadowChanged);
        Assert.IsNull(SolidWorksAdapter.OnDofChanged);
        Assert.IsNull(SolidWorksAdapter.OnAcceptSuggestion);
        Assert.IsNull(SolidWorksAdapter.OnCancelSuggestion);
        Assert.IsNull(SolidWorksAdapter.OnInteraction);
        Assert.IsNull(SolidWorksAdapter.CurrentSuggestionId);
        Assert.IsNull(SolidWorksAdapter.CurrentCadId);

        List<SuggestionReference> restored = null;
        SolidWorksAdapter.OnSuggestionsUpdated = s => restored = s;
        SolidWorksAdapter.RestoreLastSuggestions();
        // restored stays null if no push happens, and then Count throws. So the test also expects
        // restore to push a list after Reset.
        Assert.AreEqual(0, restored.Count, "Reset cleared the restore cache");
    }
}

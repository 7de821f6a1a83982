namespace ZentaTia.Engine.Cli;

/// <summary>The route vocabulary of a supervised action key (<c>navigate &lt;route&gt; &lt;destination&gt;</c>).</summary>
public static class SupervisedActionParser
{
    public static class RouteNames
    {
        /// <summary>The route name that keeps a destination's battle-tree route.</summary>
        public const string BattleTree = SupervisedActions.BattleTreeRoute;
    }
}

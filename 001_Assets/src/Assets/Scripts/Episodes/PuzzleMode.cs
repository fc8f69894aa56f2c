namespace SonDurak
{
    /// <summary>Bölümlerin EpisodeDirector.Mode değerlerine verilen adlar.</summary>
    public static class PuzzleMode
    {
        /// <summary>EpTunnel: şey tavanda; ışıklar söner, tünel floresanları da tamamen kararır.</summary>
        public const int GizemTunel = 3;
    }
}

namespace NeoBeat.Models.Db
{
    /// <summary>
    /// Values of DbEpisode.EpisodeType, which is stored as an int: 0 a training session (the
    /// default), 1 a clinical session signed off by the user.
    /// </summary>
    public static class EpisodeType
    {
        public const int ClinicalSignOff = 1;
    }

    /// <summary>The kind of session an episode records, as stored in DbEpisode.EpisodeType.</summary>
    public enum SessionType
    {
        Training = 0,
        Clinical = EpisodeType.ClinicalSignOff
    }
}

namespace Microsoft.Xna.Framework.Input
{
    using System.Collections.Generic;

    /// <summary>
    /// Class to store all 4 players' settings.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// List of controller configurations for the players.
        /// </summary>
        private List<PadConfig> players;

        /// <summary>
        /// Create a 4 players settings array and initialize it.
        /// </summary>
        public Settings()
        {
            // Starts with four empty slots, so the indexer accepts player numbers 0 to 3 and
            // returns null until a slot is set.
            this.players = new List<PadConfig>();
            this.players.Add(null);
            this.players.Add(null);
            this.players.Add(null);
            this.players.Add(null);
        }

        /// <summary>
        /// Gets or sets a player config structure
        /// </summary>
        /// <param name="index">Index of the player</param>
        /// <returns>Reference to a PadConfig structure</returns>
        public PadConfig this[int index]
        {
            get { return this.players[index]; }
            set { this.players[index] = value; }
        }

        /// <summary>
        /// Gets or sets the player one's config setting.
        /// </summary>
        public PadConfig Player1 { get; set; }

        /// <summary>
        /// Gets or sets the player two's config setting.
        /// </summary>
        public PadConfig Player2 { get; set; }

        /// <summary>
        /// Gets or sets the player three's config setting.
        /// </summary>
        public PadConfig Player3 { get; set; }

        /// <summary>
        /// Gets or sets the player four's config setting.
        /// </summary>
        public PadConfig Player4 { get; set; }
    }
}

/*
 * Holds the settings for one interstitial ad, which System.Text.Json fills from snake_case keys
 * such as image_url and cooldown_h through the JsonPropertyName attributes. The class has no logic
 * of its own. InterstitialForm reads ClickUrl, Seconds, Skippable, DismissId and MaxDaily from it
 * to drive the countdown, the click handling and what it writes to SettingsStorage when it closes.
 */
using System.Text.Json.Serialization;

public sealed class InterstitialAd
    {
        private string type;

        private string imageUrl;

        private string clickUrl;

        private string dismissId;

        private string minVersion;

        private int maxDaily;

        private double cooldownHours;

        /// <summary>
        /// Starts as true, so a JSON object with no enabled key still comes out enabled, because
        /// the serializer calls setters only for keys that are present.
        /// </summary>
        private bool enabled = true;

        /// <summary>
        /// Countdown length used when the seconds key is absent. InterstitialForm raises any value
        /// below 2 to 2, so seconds: 0 still gives a 2-second countdown.
        /// </summary>
        private int seconds = 6;

        /// <summary>
        /// Defaults to true. In InterstitialForm, false only changes the button caption, and the
        /// button still closes the ad.
        /// </summary>
        private bool skippable = true;

        [JsonPropertyName("enabled")]
        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
            }
        }

        [JsonPropertyName("type")]
        public string Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        [JsonPropertyName("image_url")]
        public string ImageUrl
        {
            get
            {
                return this.imageUrl;
            }
            set
            {
                this.imageUrl = value;
            }
        }

        [JsonPropertyName("click_url")]
        public string ClickUrl
        {
            get
            {
                return this.clickUrl;
            }
            set
            {
                this.clickUrl = value;
            }
        }

        [JsonPropertyName("seconds")]
        public int Seconds
        {
            get
            {
                return this.seconds;
            }
            set
            {
                this.seconds = value;
            }
        }

        [JsonPropertyName("skippable")]
        public bool Skippable
        {
            get
            {
                return this.skippable;
            }
            set
            {
                this.skippable = value;
            }
        }

        /// <summary>
        /// InterstitialForm uses this as a SettingsStorage key. It deletes the key on skip, Escape,
        /// Enter or timeout, and passes it to SaveFlags on every close. A blank value means nothing
        /// is deleted.
        /// </summary>
        [JsonPropertyName("dismiss_id")]
        public string DismissId
        {
            get
            {
                return this.dismissId;
            }
            set
            {
                this.dismissId = value;
            }
        }

        [JsonPropertyName("min_version")]
        public string MinVersion
        {
            get
            {
                return this.minVersion;
            }
            set
            {
                this.minVersion = value;
            }
        }

        /// <summary>
        /// InterstitialForm only checks whether this is above zero when it calls SaveFlags, so 0 or
        /// a negative value passes false.
        /// </summary>
        [JsonPropertyName("max_daily")]
        public int MaxDaily
        {
            get
            {
                return this.maxDaily;
            }
            set
            {
                this.maxDaily = value;
            }
        }

        [JsonPropertyName("cooldown_h")]
        public double CooldownHours
        {
            get
            {
                return this.cooldownHours;
            }
            set
            {
                this.cooldownHours = value;
            }
        }
    }

/*
 * Plain data types that Newtonsoft.Json fills from a GitHub release response, with JsonProperty
 * mapping the snake_case fields to properties. Also holds a progress argument type shaped like the
 * FTP one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace zalviNix
{
    // GitHub 응답을 처리하기 위한 클래스
    public class GitHubRelease
    {
        [JsonProperty("tag_name")]
        public string TagName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("published_at")]
        public DateTime PublishedAt { get; set; }

        /// <summary>
        /// Left null when the JSON omits the field, so check it before iterating.
        /// </summary>
        [JsonProperty("assets")]
        public List<GitHubAsset> Assets { get; set; }

        [JsonProperty("prerelease")]
        public bool Prerelease { get; set; }

        [JsonProperty("draft")]
        public bool Draft { get; set; }
    }

    public class GitHubAsset
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Each asset carries two URLs: browser_download_url for a direct download and url for the
        /// API resource.
        /// </summary>
        [JsonProperty("browser_download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("url")]
        public string ApiUrl { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("content_type")]
        public string ContentType { get; set; }
    }

    // 이벤트 인자 클래스 정의 (FTP 버전과 동일)
    public class GitHubDownloadProgressEventArgs : EventArgs
    {
        public int ProgressPercentage { get; set; }
        public string FileName { get; set; }
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }
}

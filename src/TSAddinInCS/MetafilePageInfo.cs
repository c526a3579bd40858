/*
 * Holds a page's metafile path with first-page and last-page flags fixed at construction, plus an
 * image flag that callers can still change afterwards.
 */
namespace TSAddinInCS
{
	class MetafilePageInfo
	{
		public bool IsFirstPage { get; private set; }

		public bool IsLastPage { get; private set; }

		public string MetafilePath { get; private set; }

		public bool IsImage { get; set; }


		public MetafilePageInfo(string metaFilePath, bool IsFirstPage, bool IsLastPage)
		{
			MetafilePath = metaFilePath;
			this.IsFirstPage = IsFirstPage;
			this.IsLastPage = IsLastPage;
			// The three-argument constructor treats the page as not an image.
			IsImage = false;
		}


		public MetafilePageInfo(string metaFilePath, bool IsFirstPage, bool IsLastPage , bool IsImage)
		{
			MetafilePath = metaFilePath;
			this.IsFirstPage = IsFirstPage;
			this.IsLastPage = IsLastPage;
			this.IsImage = IsImage;
		}
	}
}

-- Tables that other parts of the product create and ZenlaTor reads or writes.
-- ZenlaTor itself creates ServerDetails and FileAccessRef in the destination database.

-- Configuration database: one row a classification profile, its <profile> XML (Profile.cs).
CREATE TABLE [dbo].[tblProfileInfo](
	[profiledata] [nvarchar](max) NULL
)

-- Destination database: one row a classification pattern found in a file.
-- Reserved1, the MD5 of pattern name + file path + server, is the key: a second insert of it fails.
CREATE TABLE [dbo].[RiskAnalysis](
	[_When] [datetime] NULL,
	[FilePath] [nvarchar](max) NULL,
	[ClassificationType] [nvarchar](max) NULL,
	[PropertyValue] [nvarchar](max) NULL,
	[DataOwner] [nvarchar](max) NULL,
	[InsertionTime] [datetime] NULL,
	[FileServer] [nvarchar](450) NULL,
	[Reserved1] [nvarchar](450) NOT NULL,
	[Reserved2] [nvarchar](max) NULL,
	[Confidence] [int] NULL,
	CONSTRAINT [PK_RiskAnalysis] PRIMARY KEY CLUSTERED ([Reserved1] ASC)
)

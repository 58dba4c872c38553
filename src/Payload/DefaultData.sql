INSERT INTO [dbo].[Users] ([Id], [Name]) VALUES (1, N'Administrator')
GO
INSERT INTO [dbo].[Groups] ([Id], [Name]) VALUES (1, N'Administrators')
GO
INSERT INTO [dbo].[UserGroups] ([Id], [Name]) VALUES (1, N'Administrator in Administrators')
GO
INSERT INTO [dbo].[StatusCodes] ([Id], [Name]) VALUES (1, N'Open')
GO
INSERT INTO [dbo].[StatusCodes] ([Id], [Name]) VALUES (2, N'Closed')
GO
INSERT INTO [dbo].[Resolutions] ([Id], [Name]) VALUES (1, N'Fixed')
GO
INSERT INTO [dbo].[SiteBackupFrequencyCodes] ([Id], [Name]) VALUES (1, N'Daily')
GO
INSERT INTO [dbo].[SiteBackupRetentionCodes] ([Id], [Name]) VALUES (1, N'One week')
GO

CREATE DATABASE [DATABASENAME]
GO
USE DATABASENAME
CREATE TABLE [dbo].[DataEntryLayoutFields] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[DataEntryLayouts] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Groups] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[IssueAttachments] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[IssueCodeTables] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[IssueComments] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[IssueFields] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[IssueHistory] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Issues] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[ProjectGroupLeads] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Projects] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[ProjectUsers] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[ProvisionalAttachments] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Resolutions] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SiteBackupFrequencyCodes] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SiteBackupRetentionCodes] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SiteBackups] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[StatusCodes] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SummaryFilters] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SummaryLayoutFields] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[SummaryLayouts] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[UserGroups] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Users] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowActionAssignments] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowActionPts] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowActions] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[Workflows] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowStateGroups] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowStates] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowStateTeamLeads] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO
CREATE TABLE [dbo].[WorkflowStateValidations] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL)
GO

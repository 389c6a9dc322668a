-- Settings and sample rows for a run against the stand-in server on 127.0.0.1:5080.
-- Guids are lower-case text, as the program writes them (BinaryGUID=False).
INSERT INTO SystemSetting (SettingName, SettingValue, RowId) VALUES
  ('CentralServerUrl', 'http://127.0.0.1:5080/', 'd0000000-0000-4000-8000-000000000001'),
  ('DataManagerUrl', 'http://127.0.0.1:5080', 'd0000000-0000-4000-8000-000000000002'),
  ('LocalRCMUrl', 'http://127.0.0.1:5080/', 'd0000000-0000-4000-8000-000000000003'),
  ('LocalRCCPUrl', 'http://127.0.0.1:5080/', 'd0000000-0000-4000-8000-000000000004'),
  ('DefaultSendMessageChannelDetails', '[{"TelegramBotToken":"YOUR_TELEGRAM_BOT_TOKEN","TelegramChatId":"YOUR_TELEGRAM_CHAT_ID"}]', 'd0000000-0000-4000-8000-000000000005'),
  ('ServerName', 'Sample', 'd0000000-0000-4000-8000-000000000006'),
  ('ModuleUpdater', 'a0000000-0000-4000-8000-000000000000', 'd0000000-0000-4000-8000-000000000010'),
  ('FileServer', 'a0000000-0000-4000-8000-000000000001', 'd0000000-0000-4000-8000-000000000011'),
  ('HouseCleaning', 'a0000000-0000-4000-8000-000000000002', 'd0000000-0000-4000-8000-000000000012'),
  ('IxroLinControlPanel', 'a0000000-0000-4000-8000-000000000003', 'd0000000-0000-4000-8000-000000000013'),
  ('Superbug', 'a0000000-0000-4000-8000-000000000004', 'd0000000-0000-4000-8000-000000000014'),
  ('Scheduler', 'a0000000-0000-4000-8000-000000000005', 'd0000000-0000-4000-8000-000000000015'),
  ('Pulsar', 'a0000000-0000-4000-8000-000000000006', 'd0000000-0000-4000-8000-000000000016'),
  ('RCMWinSvc', 'a0000000-0000-4000-8000-000000000007', 'd0000000-0000-4000-8000-000000000017'),
  ('DataManagerAPI', 'a0000000-0000-4000-8000-000000000008', 'd0000000-0000-4000-8000-000000000018'),
  ('ServiceBoard', 'a0000000-0000-4000-8000-000000000009', 'd0000000-0000-4000-8000-000000000019');

-- This server, found by the address of the sample IIS site (127.0.0.1).
INSERT INTO ModuleIdentification (GUID, ServerAddress, IsPrimaryServer, CreationDateTime) VALUES
  ('5e1f0000-0000-4000-8000-000000000001', '127.0.0.1', 1, '2026-01-01 00:00:00');

-- Monitors: this service, a module updater last heard from long ago, a website read through a
-- JSON path on the stand-in's status.json, and a service board.
INSERT INTO ServiceMonitorList (ServiceId, ModuleGUID, IsThirdPartySoftware, Type, ServiceName, ServiceUrl, ProjectType, DownCount, OnlineRespondValue, NeedMonitor, LastHeartBeat, ErrorMessage, CreatedDateTime, UpdatedDateTIme, ServiceOfflineThreshold, SendMessageChannelDetails, IsUsingDefaultSendMessageChannelDetails, IsUsingRCMHBAPI, JsonPathSyntax, RequiredAuthentication, AccessToken) VALUES
  ('c0000000-0000-4000-8000-000000000007', '5e1f0000-0000-4000-8000-000000000001', 0, '', 'RCMWinSvc', '', 2, 0, '', 1, '2026-01-01 00:00:00', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, '', 1, 0, NULL, 0, NULL),
  ('c0000000-0000-4000-8000-000000000000', '5e1f0000-0000-4000-8000-000000000001', 0, '', 'ModuleUpdater', '', 2, 0, '', 1, '2026-01-01 00:00:00', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, '', 1, 0, NULL, 0, NULL),
  ('c0000000-0000-4000-8000-00000000000a', '5e1f0000-0000-4000-8000-000000000001', 1, '', 'LHB-Flink', 'http://127.0.0.1:5080/status.json', 1, 0, 'RUNNING', 1, '2026-01-01 00:00:00', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, '', 1, 0, '$.jobs[?(@.name == ''#ServiceName#'')].state', 0, NULL),
  ('c0000000-0000-4000-8000-000000000009', '5e1f0000-0000-4000-8000-000000000001', 0, '', 'ServiceBoard', '', 2, 0, '', 1, '2026-01-01 00:00:00', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, '', 1, 0, NULL, 0, NULL);

-- Modules installed on this server; Pulsar has no monitor id yet.
INSERT INTO ModuleList (ModuleGUID, ModuleId, ServiceMonitorId, CurrentRevision, IsInstalled) VALUES
  ('5e1f0000-0000-4000-8000-000000000001', 'a0000000-0000-4000-8000-000000000007', 'c0000000-0000-4000-8000-000000000007', 1, 1),
  ('5e1f0000-0000-4000-8000-000000000001', 'a0000000-0000-4000-8000-000000000000', 'c0000000-0000-4000-8000-000000000000', 0, 1),
  ('5e1f0000-0000-4000-8000-000000000001', 'a0000000-0000-4000-8000-000000000009', 'c0000000-0000-4000-8000-000000000009', 1, 1),
  ('5e1f0000-0000-4000-8000-000000000001', 'a0000000-0000-4000-8000-000000000006', NULL, 1, 1);

-- Short intervals (ms) so that every job runs within a minute of the start.
INSERT INTO ModuleConfiguration (ModuleName, ModuleGUID, StartInterval, RepeatInterval, IsEnabled) VALUES
  ('SendRCMHeartBeatToLocal', '5e1f0000-0000-4000-8000-000000000001', 2000, 20000, 1),
  ('ServiceMonitoring', '5e1f0000-0000-4000-8000-000000000001', 4000, 30000, 1),
  ('CheckServerListenerOfflineStatus', '5e1f0000-0000-4000-8000-000000000001', 2000, 10000, 1),
  ('ModuleDownload', '5e1f0000-0000-4000-8000-000000000001', 3000, 60000, 1),
  ('AppsDownload', '5e1f0000-0000-4000-8000-000000000001', 3000, 60000, 1),
  ('AddServiceMonitorIdForModuleIfNull', '5e1f0000-0000-4000-8000-000000000001', 5000, 60000, 1),
  ('UpdateServiceMonitorIsUsingRCMAPI', '5e1f0000-0000-4000-8000-000000000001', 5000, 60000, 1),
  ('CheckAndRestartPulsarFunction', '5e1f0000-0000-4000-8000-000000000001', 5000, 60000, 1),
  ('CheckServerBackhaul', '5e1f0000-0000-4000-8000-000000000001', 5000, 60000, 1),
  ('CallSyncRCMAPI', '5e1f0000-0000-4000-8000-000000000001', 5000, 60000, 1);

-- Sample data for the MariaDB stand-in. Loaded by db/start.sh after schema.sql.
-- The audit triggers record these inserts in the A_ tables.

-- Properties not listed take the defaults in CIPConfiguration.
INSERT INTO [Properties] ([Property], [Value]) VALUES
    ('PartNumberPrefix', 'PN'),
    ('PartNumberWidth', '8');

-- Passwords: admin/admin, user/user.
INSERT INTO [Users] ([UserName], [LoweredUserName], [Password], [Roles], [DefaultSearchID]) VALUES
    ('admin', 'admin', SHA2('admin', 256), 'UIOPT_GLOBAL_SAVEDSEARCH_WRITE,UpdateConfiguration,UpdateDatafieldUserShown,UpdateIncrementalPartNumber,Admin_Rules', NULL),
    ('user', 'user', SHA2('user', 256), '', NULL);

-- Library description ------------------------------------------------------

INSERT INTO [CIPInformationTables] ([TableID], [DisplayName], [Type], [UsesTable]) VALUES
    ('Resistors', 'Resistors', 'Component', 0),
    ('CAPS', 'Capacitors', 'Component', 0),
    ('ManufacturerParts', 'ManufacturerParts', 'Manufacturer', 1),
    ('ComponentManufacturerParts', 'ComponentManufacturerParts', 'ComponentManufacturerPart', 0);

-- Columns: TableID, ColumnID, DisplayName, Type, Size, Order,
--          IsKey, IsEditable, IsShown, IsSearchable, AllowsNull, AllowsRules, IsUserEditable
INSERT INTO [CIPInformationFields] ([TableID], [ColumnID], [DisplayName], [Type], [Size], [Order],
    [IsKey], [IsEditable], [IsShown], [IsSearchable], [AllowsNull], [AllowsRules], [IsUserEditable]) VALUES
    ('Resistors', 'PART_NUMBER', 'Part Number', 'Text', 50,   0, 1, 0, 1, 1, 0, 0, 0),
    ('Resistors', 'Part Type',   'Part Type',   'Text', 255,  1, 0, 1, 1, 1, 0, 0, 1),
    ('Resistors', 'Description', 'Description', 'Text', 255,  2, 0, 1, 1, 1, 1, 1, 1),
    ('Resistors', 'Value',       'Resistance',  'Text', 50,   3, 0, 1, 1, 1, 1, 1, 1),
    ('Resistors', 'Symbol',      'Symbol',      'Text', 255,  4, 0, 1, 1, 1, 1, 0, 1),
    ('Resistors', 'Footprint',   'Footprint',   'Text', 255,  5, 0, 1, 1, 1, 1, 0, 1),
    ('Resistors', 'Tolerance',   'Tolerance',   'Text', 50,   6, 0, 1, 1, 1, 1, 1, 1),
    ('Resistors', 'Datasheet',   'Datasheet',   'Link', 1000, 7, 0, 1, 1, 0, 1, 0, 1),

    ('CAPS', 'PART_NUMBER', 'Part Number', 'Text', 50,  0, 1, 0, 1, 1, 0, 0, 0),
    ('CAPS', 'Part Type',   'Part Type',   'Text', 255, 1, 0, 1, 1, 1, 0, 0, 1),
    ('CAPS', 'Description', 'Description', 'Text', 255, 2, 0, 1, 1, 1, 1, 1, 1),
    ('CAPS', 'Value',       'Capacitance', 'Text', 50,  3, 0, 1, 1, 1, 1, 1, 1),
    ('CAPS', 'Symbol',      'Symbol',      'Text', 255, 4, 0, 1, 1, 1, 1, 0, 1),
    ('CAPS', 'Footprint',   'Footprint',   'Text', 255, 5, 0, 1, 1, 1, 1, 0, 1),
    ('CAPS', 'Voltage',     'Voltage',     'Text', 50,  6, 0, 1, 1, 1, 1, 1, 1),
    ('CAPS', 'Dielectric',  'Dielectric',  'Text', 50,  7, 0, 1, 1, 1, 1, 1, 1),

    ('ManufacturerParts', 'Manufacturer',       'Manufacturer',       'Text', 255, 0, 1, 1, 1, 1, 0, 0, 1),
    ('ManufacturerParts', 'Manufacturer PN',    'Manufacturer PN',    'Text', 255, 1, 1, 1, 1, 1, 0, 0, 1),
    ('ManufacturerParts', 'Description',        'Description',        'Text', 255, 2, 0, 1, 1, 1, 1, 0, 1),
    ('ManufacturerParts', 'Status',             'Status',             'Text', 50,  3, 0, 1, 1, 1, 1, 0, 1),
    ('ManufacturerParts', 'Distributor PN',     'Distributor PN',     'Text', 255, 4, 0, 1, 1, 1, 1, 0, 1),
    ('ManufacturerParts', 'Unit Price',         'Unit Price',         'Text', 50,  5, 0, 0, 1, 0, 1, 0, 0),
    ('ManufacturerParts', 'Quantity Available', 'Quantity Available', 'Text', 50,  6, 0, 0, 1, 0, 1, 0, 0),
    ('ManufacturerParts', 'Last Sync',          'Last Sync',          'Text', 0,   7, 0, 0, 1, 0, 1, 0, 0),

    ('ComponentManufacturerParts', 'Notes', 'Notes', 'Text', 1000, 0, 0, 1, 1, 1, 1, 0, 1);

-- Parts --------------------------------------------------------------------

INSERT INTO [Resistors] ([PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Tolerance], [Datasheet]) VALUES
    ('PN00000001', 'Resistors\Chip\0603', 'RES 10K 1% 0603', '10k', 'Resistor', 'RESC1608X55N', '1%', 'https://example.com/datasheets/rc0603.pdf'),
    ('PN00000002', 'Resistors\Chip\0603', 'RES 4.7K 1% 0603', '4.7k', 'Resistor', 'RESC1608X55N', '1%', 'https://example.com/datasheets/rc0603.pdf'),
    ('PN00000003', 'Resistors\Chip\0805', 'RES 100R 5% 0805', '100', 'Resistor', 'RESC2012X70N', '5%', NULL),
    ('PN00000004', 'Resistors\Chip\0805', 'RES 1M 1% 0805', '1M', 'Resistor', 'RESC2012X70N', '1%', NULL),
    ('PN00000005', 'Resistors\Through Hole', 'RES 220R 5% 1/4W AXIAL', '220', 'Resistor', 'AXIAL-0.4', '5%', NULL),
    ('PN00000006', 'Resistors\Through Hole', 'RES 0R JUMPER AXIAL', '0', 'Resistor', 'AXIAL-0.4', NULL, NULL);

INSERT INTO [CAPS] ([PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Voltage], [Dielectric]) VALUES
    ('PN00000007', 'Capacitors\Ceramic\0603', 'CAP 100NF 50V X7R 0603', '100nF', 'Capacitor', 'CAPC1608X90N', '50V', 'X7R'),
    ('PN00000008', 'Capacitors\Ceramic\0603', 'CAP 1UF 16V X5R 0603', '1uF', 'Capacitor', 'CAPC1608X90N', '16V', 'X5R'),
    ('PN00000009', 'Capacitors\Ceramic\0805', 'CAP 10UF 25V X5R 0805', '10uF', 'Capacitor', 'CAPC2012X135N', '25V', 'X5R'),
    ('PN00000010', 'Capacitors\Electrolytic', 'CAP ALU 100UF 16V RADIAL', '100uF', 'Capacitor Polarized', 'CAPPRD200W50D500H1100', '16V', NULL);

INSERT INTO [ManufacturerParts] ([Manufacturer], [Manufacturer PN], [Description], [Status], [Distributor PN]) VALUES
    ('Yageo', 'RC0603FR-0710KL', 'RES SMD 10K OHM 1% 1/10W 0603', 'Active', 'FE-1001'),
    ('Vishay', 'CRCW060310K0FKEA', 'RES SMD 10K OHM 1% 1/10W 0603', 'Active', NULL),
    ('Yageo', 'RC0603FR-074K7L', 'RES SMD 4.7K OHM 1% 1/10W 0603', 'Active', NULL),
    ('Yageo', 'RC0805JR-07100RL', 'RES SMD 100 OHM 5% 1/8W 0805', 'NRND', 'FE-1002'),
    ('KOA Speer', 'CF1/4CT52R221J', 'RES 220 OHM 5% 1/4W AXIAL', 'Obsolete', NULL),
    ('Murata', 'GRM188R71H104KA93D', 'CAP CER 0.1UF 50V X7R 0603', 'Active', NULL),
    ('Samsung', 'CL10A105KO8NNNC', 'CAP CER 1UF 16V X5R 0603', 'Active', NULL),
    ('Panasonic', 'EEU-FR1C101', 'CAP ALUM 100UF 20% 16V RADIAL', 'Active', 'FE-1011');

-- PN00000001 has two manufacturers (Order 0 and 1); the others one each.
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, 'Preferred source' FROM [Resistors] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000001' AND m.[Manufacturer] = 'Yageo' AND m.[Manufacturer PN] = 'RC0603FR-0710KL';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 1, 'Second source' FROM [Resistors] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000001' AND m.[Manufacturer] = 'Vishay' AND m.[Manufacturer PN] = 'CRCW060310K0FKEA';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [Resistors] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000002' AND m.[Manufacturer] = 'Yageo' AND m.[Manufacturer PN] = 'RC0603FR-074K7L';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [Resistors] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000003' AND m.[Manufacturer] = 'Yageo' AND m.[Manufacturer PN] = 'RC0805JR-07100RL';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [Resistors] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000005' AND m.[Manufacturer] = 'KOA Speer' AND m.[Manufacturer PN] = 'CF1/4CT52R221J';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [CAPS] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000007' AND m.[Manufacturer] = 'Murata' AND m.[Manufacturer PN] = 'GRM188R71H104KA93D';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [CAPS] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000008' AND m.[Manufacturer] = 'Samsung' AND m.[Manufacturer PN] = 'CL10A105KO8NNNC';
INSERT INTO [ComponentManufacturerParts] ([PartGUID], [ManufacturerGUID], [Order], [Notes])
    SELECT p.[RowID], m.[RowID], 0, NULL FROM [CAPS] p, [ManufacturerParts] m
     WHERE p.[PART_NUMBER] = 'PN00000010' AND m.[Manufacturer] = 'Panasonic' AND m.[Manufacturer PN] = 'EEU-FR1C101';

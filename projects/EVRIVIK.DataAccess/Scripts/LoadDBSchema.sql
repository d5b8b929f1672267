-- Read by SqlDataPersistenceAssistant.LoadDBSchema into DSDBSchema: six result sets, in this order.
SET NOCOUNT ON;

-- SysSchema
SELECT s.schema_id, s.name
FROM sys.schemas s;

-- SchemaProp
SELECT ep.major_id AS schema_id, ep.name, CONVERT(nvarchar(4000), ep.value) AS value
FROM sys.extended_properties ep
WHERE ep.class = 3;

-- SysTable
SELECT o.object_id, o.schema_id, s.name AS schema_name, o.name, o.type
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.type IN ('U', 'V');

-- TableProp
SELECT ep.major_id AS object_id, ep.name, CONVERT(nvarchar(4000), ep.value) AS value
FROM sys.extended_properties ep
JOIN sys.objects o ON o.object_id = ep.major_id AND o.type IN ('U', 'V')
WHERE ep.class = 1 AND ep.minor_id = 0;

-- SysColumn
SELECT c.object_id, c.column_id, c.name,
    CASE t.name WHEN 'numeric' THEN 'decimal' ELSE t.name END AS type_name,
    c.max_length, c.is_nullable, c.is_identity, c.is_computed,
    dc.definition AS default_definition,
    CAST(CASE WHEN CONVERT(nvarchar(10), enc.value) IN ('1', 'true') THEN 1 ELSE 0 END AS bit) AS is_encrypted,
    CONVERT(nvarchar(400), adt.value) AS application_data_type
FROM sys.columns c
JOIN sys.objects o ON o.object_id = c.object_id AND o.type IN ('U', 'V')
JOIN sys.types t ON t.user_type_id = c.system_type_id
LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
LEFT JOIN sys.extended_properties enc ON enc.class = 1 AND enc.major_id = c.object_id AND enc.minor_id = c.column_id AND enc.name = 'Encrypted'
LEFT JOIN sys.extended_properties adt ON adt.class = 1 AND adt.major_id = c.object_id AND adt.minor_id = c.column_id AND adt.name = 'ApplicationDataType';

-- ColumnProp
SELECT ep.major_id AS object_id, ep.minor_id AS column_id, ep.name, CONVERT(nvarchar(4000), ep.value) AS value
FROM sys.extended_properties ep
JOIN sys.objects o ON o.object_id = ep.major_id AND o.type IN ('U', 'V')
WHERE ep.class = 1 AND ep.minor_id > 0;

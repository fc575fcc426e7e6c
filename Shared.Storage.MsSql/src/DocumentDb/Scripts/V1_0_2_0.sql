create unique index IX_Document_DocumentType_Key on Document (DocumentType, [Key]) where [Key] is not null;

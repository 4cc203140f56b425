<module_decl>%instance_name% : DI4_T;</module_decl>
<sync_input>%var_name% := %instance_name%.DI[%channel_id%];</sync_input>
